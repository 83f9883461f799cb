// Stand-in for the host program (the live-broadcast comment viewer): it creates RatingInfoPlugin,
// prints the plug-in's posts to standard output and turns typed commands into the host's events.
using System;
using System.Threading;
using System.Windows.Forms;
using NicoLibrary.NicoLiveData;
using Plugin;
using 将棋生主ランクNCV;

namespace Stubs
{
    public class Host : IPluginHost
    {
        public Host(Form main_form) { MainForm = main_form; }

        public Form MainForm { get; private set; }
        public event BroadcastConnectedEventHandler BroadcastConnected;
        public event BroadcastDisConnectedEventHandler BroadcastDisConnected;
        public event ReceivedCommentEventHandler ReceivedComment;

        public void SendComment(string comment) { Console.WriteLine("comment: " + comment); }
        public void SendOwnerComment(string comment) { Console.WriteLine("owner comment: " + comment); }

        public void Connect() { BroadcastConnected?.Invoke(this, EventArgs.Empty); }
        public void DisConnect() { BroadcastDisConnected?.Invoke(this, EventArgs.Empty); }

        public void Comment(string no, string text)
        {
            ReceivedCommentEventArgs e = new ReceivedCommentEventArgs();
            e.CommentDataList.Add(new LiveCommentData { No = no, Comment = text });
            ReceivedComment?.Invoke(this, e);
        }

        [STAThread]
        static void Main()
        {
            Form main_form = new Form { Text = "Host" };
            Host host = new Host(main_form);
            RatingInfoPlugin plugin = new RatingInfoPlugin { Host = host };
            Console.WriteLine(plugin.Name + " " + plugin.Version + ": " + plugin.Description);
            if (plugin.IsAutoRun)
            {
                plugin.AutoRun();
            }
            main_form.Shown += delegate { new Thread(() => host.Read(plugin)) { IsBackground = true }.Start(); };
            Application.Run(main_form);
        }

        // connect, disconnect, comment NO TEXT, settings; the end of input ends the program.
        void Read(RatingInfoPlugin plugin)
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(new[] { ' ' }, 3);
                if (words[0] == "connect") Connect();
                else if (words[0] == "disconnect") DisConnect();
                else if (words[0] == "comment" && words.Length == 3) Comment(words[1], words[2]);
                else if (words[0] == "settings") MainForm.Invoke((MethodInvoker)plugin.Run);
            }
            MainForm.Invoke((MethodInvoker)MainForm.Close);
        }
    }
}
