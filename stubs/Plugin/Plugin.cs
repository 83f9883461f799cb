// Stand-in for the host program's plug-in interface (the live-broadcast comment viewer hands these
// types to its plug-ins); only what RatingInfoPlugin uses.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Plugin
{
    public interface IPlugin
    {
        IPluginHost Host { get; set; }
        string Name { get; }
        string Version { get; }
        string Description { get; }
        void Run();
        bool IsAutoRun { get; }
        void AutoRun();
    }

    public interface IPluginHost
    {
        Form MainForm { get; }
        event BroadcastConnectedEventHandler BroadcastConnected;
        event BroadcastDisConnectedEventHandler BroadcastDisConnected;
        event ReceivedCommentEventHandler ReceivedComment;
        void SendComment(string comment);
        void SendOwnerComment(string comment);
    }

    public delegate void BroadcastConnectedEventHandler(object sender, EventArgs e);
    public delegate void BroadcastDisConnectedEventHandler(object sender, EventArgs e);
    public delegate void ReceivedCommentEventHandler(object sender, ReceivedCommentEventArgs e);

    public class ReceivedCommentEventArgs : EventArgs
    {
        public List<NicoLibrary.NicoLiveData.LiveCommentData> CommentDataList = new List<NicoLibrary.NicoLiveData.LiveCommentData>();
    }
}

namespace NicoLibrary.NicoLiveData
{
    public class LiveCommentData
    {
        public string No;
        public string Comment;
    }
}
