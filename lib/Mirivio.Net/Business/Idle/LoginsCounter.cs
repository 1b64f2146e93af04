using System.Threading;

namespace Mirivio.Net.Business.Idle
{
    /// <summary>
    /// Counts the logins since the server started.
    /// </summary>
    public sealed class LoginsCounter : IIdleMarker
    {
        private int _logins;

        public int MarkLogin()
        {
            return Interlocked.Increment(ref _logins);
        }
    }
}
