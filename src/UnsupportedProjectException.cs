/*
 * Raised when a project's stored version is too old or a tile layer has an empty plugin GUID.
 */
using System;
using Rendario.Applications.Perseus.Interfaces;

namespace Rendario.Applications.Perseus.ProjectManager
{
    internal class UnsupportedProjectException : Exception, IUnsupportedProjectException
    {
        public UnsupportedProjectException()
        {
        }

    }
}
