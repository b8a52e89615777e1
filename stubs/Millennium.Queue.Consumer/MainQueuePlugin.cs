// Stand-in for the host's queue plug-in framework (Millennium.Queue.Consumer). A plain stand-in:
// Start does what the host does when it loads a plug-in (Init, CheckLicense, and only when the
// licence allows it InitializeEnviroment and DoWork on a timer); what a plug-in reports through
// SetTimerInterval, OnNotify and OnSendMessage is kept for the host to show. Globals holds the
// logged-in user and the host.
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Beans;
using Millennium.Millewin.Contract;

namespace Millennium.Queue.Consumer
{
    public static class Globals
    {
        public static User User { get; set; }
        public static IMillewin Millewin { get; set; }
    }

    public enum NotifyType
    {
        Notification,
        Error
    }

    public class NotifyArgs
    {
        public NotifyArgs(NotifyType type, string title, string message)
        {
            Type = type;
            Title = title;
            Message = message;
        }

        public NotifyType Type { get; }
        public string Title { get; }
        public string Message { get; }
    }

    public class SendMessageArgs
    {
        public SendMessageArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public class PluginHost
    {
        public List<string> Feedbacks { get; } = new List<string>();

        public void Feedback(string message, MainQueuePlugin plugin)
        {
            Feedbacks.Add(message);
        }
    }

    public abstract class MainQueuePlugin
    {
        protected string _name;
        protected string _description;
        protected string _author;
        protected string _version;
        protected Control _mainInterface;
        protected PluginHost _host = new PluginHost();
        private System.Threading.Timer timer;

        /// <summary>The connection string of the host's queue database.</summary>
        public string Connection { get; set; } = "Data Source=queue.db3";

        public User User => Globals.User;
        public Control MainInterface => _mainInterface;
        public int TimerInterval { get; private set; } = 30000;
        public List<NotifyArgs> Notifications { get; } = new List<NotifyArgs>();
        public List<SendMessageArgs> Messages { get; } = new List<SendMessageArgs>();

        /// <summary>The host's start of the plug-in; false when the licence refuses it.</summary>
        public bool Start()
        {
            Init();
            if (!CheckLicense())
                return false;
            InitializeEnviroment();
            timer = new System.Threading.Timer(state => DoWork(), null, TimerInterval, TimerInterval);
            return true;
        }

        protected abstract void Init();
        protected abstract bool CheckLicense();
        protected abstract bool InitializeEnviroment();
        protected abstract void UnInitializeEnviroment();
        protected abstract void DoWork();
        protected abstract void CleanupData();
        protected abstract void ScheduleNow(string value);
        protected abstract void PropertySet(string name, string value);
        public abstract void CheckDataOnDemand();
        public abstract void EnableService(bool bEnable);

        protected void SetTimerInterval(int milliseconds)
        {
            TimerInterval = milliseconds;
            timer?.Change(milliseconds, milliseconds);
        }

        protected void OnNotify(NotifyArgs args)
        {
            Notifications.Add(args);
        }

        protected void OnSendMessage(SendMessageArgs args)
        {
            Messages.Add(args);
        }
    }
}
