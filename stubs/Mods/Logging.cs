// Stand-in for the KSP_Log library: a named log whose level decides which lines are written;
// lines go to the game log (UnityEngine.Debug), which StandIn.Host.Log reads.
namespace KSP_Log
{
    public class Log
    {
        public enum LEVEL { OFF = 0, ERROR = 1, WARNING = 2, INFO = 3, DETAIL = 4, TRACE = 5 }
        private readonly string title;
        public LEVEL level;

        public Log(string title, LEVEL level) { this.title = title; this.level = level; }

        private void Write(LEVEL at, string kind, string message)
        {
            if (level >= at) UnityEngine.Debug.Log(title + " [" + kind + "]: " + message);
        }

        public void Error(string message) { Write(LEVEL.ERROR, "ERROR", message); }
        public void Warning(string message) { Write(LEVEL.WARNING, "WARNING", message); }
        public void Info(string message) { Write(LEVEL.INFO, "INFO", message); }
    }
}
