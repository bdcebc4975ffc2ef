// Stand-in for the host's dialogs (Maps.Plugins.Interfaces.Services.DialogService and .DialogFactoryService):
// a message box writes its title and message to the console and reads the answer from standard input
// (y or yes gives Yes, anything else or no input gives No; an Ok box gives Ok); a progress dialog writes
// each description and progress to the console.
using System;
using System.IO;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog
{
    public enum ButtonPreset
    {
        Ok,
        YesNo
    }

    public enum DialogIcon
    {
        Information,
        Warning
    }

    public enum Result
    {
        Ok,
        Yes,
        No
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    public interface IDialogService
    {
        Result ShowMessage(string title, string message, ButtonPreset buttons, DialogIcon icon);
    }

    public class ConsoleDialogService : IDialogService
    {
        private readonly TextReader input;
        private readonly TextWriter output;

        public ConsoleDialogService(TextReader input, TextWriter output)
        {
            this.input = input;
            this.output = output;
        }

        public Result ShowMessage(string title, string message, ButtonPreset buttons, DialogIcon icon)
        {
            output.WriteLine("[" + icon + "] " + title + ": " + message);
            if (buttons == ButtonPreset.Ok)
                return Result.Ok;

            output.Write("(y/n) ");
            string answer = input.ReadLine()?.Trim().ToLowerInvariant();
            return answer == "y" || answer == "yes" ? Result.Yes : Result.No;
        }
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService
{
    public interface IProgressDialogContent
    {
        string Description { set; }
        double Progress { set; }
    }

    public interface IProgressDialog : IDisposable
    {
        bool IsCancelVisible { set; }
        IProgressDialogContent Content { get; }
        void ShowDialog();
    }

    public interface IDialogFactoryService
    {
        IProgressDialog CreateProgressDialog(string title, string message);
    }

    public class ConsoleDialogFactoryService : IDialogFactoryService
    {
        private readonly TextWriter output;

        public ConsoleDialogFactoryService(TextWriter output)
        {
            this.output = output;
        }

        public IProgressDialog CreateProgressDialog(string title, string message)
        {
            return new ConsoleProgressDialog(output, title, message);
        }

        private class ConsoleProgressDialog : IProgressDialog, IProgressDialogContent
        {
            private readonly TextWriter output;
            private readonly string title;
            private readonly string message;

            public ConsoleProgressDialog(TextWriter output, string title, string message)
            {
                this.output = output;
                this.title = title;
                this.message = message;
            }

            private bool cancelVisible = true;

            public bool IsCancelVisible { set { cancelVisible = value; } }
            public IProgressDialogContent Content => this;
            public string Description { set { output.WriteLine(title + ": " + value); } }
            public double Progress { set { output.WriteLine(title + ": " + value.ToString("0") + "%"); } }

            public void ShowDialog()
            {
                output.WriteLine(title + ": " + message + (cancelVisible ? " [Cancel]" : string.Empty));
            }

            public void Dispose()
            {
                output.WriteLine(title + ": done");
            }
        }
    }
}
