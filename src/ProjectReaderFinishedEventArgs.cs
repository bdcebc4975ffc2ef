/*
 * Event data for ProjectReader.Finished, carrying the reader so handlers can inspect Project and
 * Exception.
 */
using System;

namespace Rendario.Applications.Perseus.ProjectManager
{
    class ProjectReaderFinishedEventArgs : EventArgs
    {
        public ProjectReaderFinishedEventArgs(ProjectReader reader)
        {
            Reader = reader;

        }
        public ProjectReader Reader { get; private set; }
    }
}
