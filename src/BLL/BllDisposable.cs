using System;

namespace BLL
{
    /// <summary>
    /// The base of the business classes, so that a front end can release one with using; they hold nothing of
    /// their own to release.
    /// </summary>
    public class BllDisposable : IDisposable
    {
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
