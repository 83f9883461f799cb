/*
 * Answers chat requests in a live broadcast with rows from a plain-text rating list fetched over
 * HTTP. It also posts the streamer's own row when a broadcast connects and once an hour. AutoRun
 * subscribes to the host's connect, disconnect and comment events and starts an hourly timer, and
 * each handler hands its work to a Task. Those tasks share the commenting busy flag and
 * commented_no_list under a lock on the list, so a comment number that was answered, or that
 * arrived while a reply was running, is skipped. getHttp reads a page as Shift_JIS text, and each
 * row search tries the reating_ncv page before the reating_ncv_all page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Timers;

using Plugin;
using System.Net;
using System.IO;

namespace 将棋生主ランクNCV
{
    /// <summary>
    /// Implements IPlugin with a fixed name, version and description; Host must be assigned before
    /// Run or AutoRun, since both use the host field directly.
    /// </summary>
    public class RatingInfoPlugin : IPlugin
    {
        /// <summary>
        /// Base URL for the rating pages; the RATING_HOST environment variable overrides the
        /// default. Page names are appended with no separator, so any value given must end with a
        /// slash.
        /// </summary>
        private readonly string HOST = Environment.GetEnvironmentVariable("RATING_HOST") ?? "https://rating.example/p/reating/";

        /// <summary>
        /// Created once by AutoRun; System.Timers.Timer raises Elapsed on a thread-pool thread, not
        /// on the UI thread.
        /// </summary>
        private System.Timers.Timer timer;
        /// <summary>
        /// Set when the timer starts and cleared by the first tick, which then returns without
        /// posting. With the one-hour interval the first post comes two hours after AutoRun, and
        /// one each hour after that.
        /// </summary>
        private bool first_timer = false;

        /// <summary>
        /// Busy flag shared by every handler task; while it is set, new comment requests are only
        /// recorded and hourly ticks do nothing.
        /// </summary>
        private bool commenting = false;

        public IPluginHost Host { get { return host; } set { host = value; } }
        public string Name { get { return "将棋生主ランクNCV"; } }
        public string Version { get { return "1.0"; } }
        public string Description { get { return "http://rating.example/p/reating/ からの情報を取得します"; } }
        /// <summary>
        /// Opens the settings window only when none is open, so repeated calls bring up no second
        /// copy.
        /// </summary>
        public void Run()
        {
            if (m_setting_form == null)
            {
                m_setting_form = new Form_Setting();
                m_setting_form.Owner = host.MainForm;
                // TopMost is copied once, at creation; later changes to the main form are not
                // passed on.
                m_setting_form.TopMost = host.MainForm.TopMost;
                m_setting_form.Show(); m_setting_form.FormClosing += new FormClosingEventHandler(form_FormClosing);
            }
        }
        /// <summary>
        /// Clears the field so the next Run sees null and builds a fresh window instead of reusing
        /// the closed one.
        /// </summary>
        public void form_FormClosing(object sender, FormClosingEventArgs e)
        {
            m_setting_form = null;
        }

        public bool IsAutoRun { get { return true; } }

        /// <summary>
        /// Wires the plugin to the host's broadcast events and starts the hourly timer. The null
        /// check keeps a single timer however often this method runs.
        /// </summary>
        public void AutoRun()
        {
            host.BroadcastConnected += new BroadcastConnectedEventHandler(host_BroadcastConnected);
            host.BroadcastDisConnected += new BroadcastDisConnectedEventHandler(host_BroadcastDisConnected);
            host.ReceivedComment += new ReceivedCommentEventHandler(host_ReceivedComment);

            if (timer == null)
            {
                timer = new System.Timers.Timer();
                timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
                // 1000 ms × 60 × 60 = 3,600,000 ms.
                timer.Interval = 1000 * 60 * 60; // 1時間
                timer.Start();
                first_timer = true;
            }
        }

        /// <summary>
        /// Hourly job: when is_update and is_auto_comment are both set, looks up the row for
        /// login_id and posts it. The tick handler itself returns at once, since the work runs on a
        /// Task.
        /// </summary>
        private void timer_Elapsed(Object sender,System.Timers.ElapsedEventArgs e)
        {
            // Skips the first tick; see first_timer.
            if (first_timer)
            {
                first_timer = false;
                return;
            }

            Task.Factory.StartNew(() =>
            {
                // commenting is a busy flag shared by the hourly tick, the connect handler and the
                // comment handler; a tick that finds it set does nothing rather than waiting. It is
                // checked and set under the lock that the comment handler takes.
                lock (commented_no_list)
                {
                    if (commenting)
                    {
                        return;
                    }
                    commenting = true;
                }
                try
                {
                    // The text returned here is not kept; each lookup below fetches its page
                    // again. The TickCount query makes the URL differ between calls made at
                    // different tick counts.
                    getHttp(HOST + "reating_ncv?" + System.Environment.TickCount);
                    getHttp(HOST + "reating_ncv_all?" + System.Environment.TickCount);

                    // With is_update off the task clears the busy flag itself, because this return
                    // skips the reset that follows the catch.
                    if (!Form_Setting.Setting.is_update)
                    {
                        commenting = false;
                        return;
                    }

                    // Rows are matched with Contains, so an id that is a substring of another
                    // streamer's row matches that row if it comes first; an empty id matches no row.
                    string id = Form_Setting.Setting.login_id.Trim();

                    if (Form_Setting.Setting.is_auto_comment)
                    {
                        // Stays empty until a row is sent, and that emptiness is what makes the
                        // second search below run.
                        string line = "";

                        // CRLF is turned into LF before splitting, so both line endings give the
                        // same rows. The first matching row is sent and the loop stops; a failed
                        // fetch gives one empty row, which no non-empty id matches.
                        foreach (string rating_line in getHttp(HOST + "reating_ncv?" + System.Environment.TickCount).Replace("\r\n", "\n").Split('\n'))
                        {
                            if (id != "" && rating_line.Contains(id))
                            {
                                // The /perm prefix is added only to owner posts; for a viewer post
                                // is_perm has no effect.
                                if (Form_Setting.Setting.is_perm && Form_Setting.Setting.is_owner)
                                {
                                    line += "/perm ";
                                }
                                line += rating_line;
                                if (line == "")
                                    break;

                                // is_owner chooses between the owner comment call and the ordinary
                                // comment call.
                                if (Form_Setting.Setting.is_owner)
                                {
                                    host.SendOwnerComment(line);
                                }
                                else
                                {
                                    host.SendComment(line);
                                }
                                break;
                            }
                        }

                        // Falls back to the full list only when the first page gave no row for the
                        // id.
                        if (line == "")
                        {
                            foreach (string rating_line in getHttp(HOST + "reating_ncv_all?" + System.Environment.TickCount).Replace("\r\n", "\n").Split('\n'))
                            {
                                if (id != "" && rating_line.Contains(id))
                                {
                                    if (Form_Setting.Setting.is_perm && Form_Setting.Setting.is_owner)
                                    {
                                        line += "/perm ";
                                    }
                                    line += rating_line;
                                    if (line == "")
                                        break;

                                    if (Form_Setting.Setting.is_owner)
                                    {
                                        host.SendOwnerComment(line);
                                    }
                                    else
                                    {
                                        host.SendComment(line);
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
                // Reached after the try completes or after the catch swallows an exception, but
                // not after the is_update return above.
                commenting = false;
            });
        }

        /// <summary>
        /// On connect, posts a notice naming HOST and then the streamer's row, using the same
        /// two-page search as the hourly job. Unlike the hourly job it does not check is_update,
        /// only is_auto_comment.
        /// </summary>
        void host_BroadcastConnected(object sender, EventArgs e)
        {
            Task.Factory.StartNew(() =>
            {
                // The flag is set without checking it first, so a connect always runs even if
                // another task is busy; it is cleared at the end only if it was clear here, so a
                // running task keeps its busy state.
                bool busy;
                lock (commented_no_list)
                {
                    busy = commenting;
                    commenting = true;
                }
                try
                {
                    // Read before any fetch, so the whole lookup uses the login_id that was set
                    // when the connect task started.
                    string id = Form_Setting.Setting.login_id.Trim();

                    getHttp(HOST + "reating_ncv?" + System.Environment.TickCount);
                    getHttp(HOST + "reating_ncv_all?" + System.Environment.TickCount);
                    if (Form_Setting.Setting.is_auto_comment)
                    {
                        if (Form_Setting.Setting.is_owner)
                        {
                            // The notice is HOST followed by a Japanese phrase saying information
                            // is being fetched from it.
                            host.SendOwnerComment(HOST + "から情報取得中");
                        }
                        else
                        {
                            host.SendComment(HOST + "から情報取得中");
                        }
                    }

                    if (Form_Setting.Setting.is_auto_comment)
                    {
                        string line = "";
                        // First matching row of reating_ncv, else the first of reating_ncv_all; an
                        // empty id sends nothing from either.
                        foreach (string rating_line in getHttp(HOST + "reating_ncv?" + System.Environment.TickCount)
                            .Replace("\r\n", "\n")
                            .Split('\n'))
                        {
                            if (id != "" && rating_line.Contains(id))
                            {
                                if (Form_Setting.Setting.is_perm && Form_Setting.Setting.is_owner)
                                {
                                    line += "/perm ";
                                }
                                line += rating_line;
                                if (line == "")
                                    break;

                                if (Form_Setting.Setting.is_owner)
                                {
                                    host.SendOwnerComment(line);
                                }
                                else
                                {
                                    host.SendComment(line);
                                }
                                break;
                            }
                        }

                        if (line == "")
                        {
                            foreach (string rating_line in getHttp(HOST + "reating_ncv_all?" + System.Environment.TickCount)
                                .Replace("\r\n", "\n")
                                .Split('\n'))
                            {
                                if (id != "" && rating_line.Contains(id))
                                {
                                    if (Form_Setting.Setting.is_perm && Form_Setting.Setting.is_owner)
                                    {
                                        line += "/perm ";
                                    }
                                    line += rating_line;
                                    if (line == "")
                                        break;
                                    if (Form_Setting.Setting.is_owner)
                                    {
                                        host.SendOwnerComment(line);
                                    }
                                    else
                                    {
                                        host.SendComment(line);
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
                if (!busy)
                    commenting = false;
                return;
            });
        }

        /// <summary>
        /// Forgets every recorded comment number when the broadcast ends, so the list holds numbers
        /// from the current broadcast only.
        /// </summary>
        void host_BroadcastDisConnected(object sender, EventArgs e)
        {
            lock (commented_no_list)
                commented_no_list.Clear();
        }

        /// <summary>
        /// Comment numbers that were answered, or that arrived while a reply was running; a batch
        /// whose last comment has a number listed here gets no reply.
        /// </summary>
        List<string> commented_no_list = new List<string>();

        /// <summary>
        /// Handles each batch of received comments. Only the last comment in the batch is examined,
        /// and its text picks one reply: the top ten, five or three rows, the row for a named
        /// player, or the streamer's own row. The keyword groups are tested in that order, so a
        /// comment matching several gets the first.
        /// </summary>
        void host_ReceivedComment(object sender, ReceivedCommentEventArgs e)
        {
            try
            {
                // An empty batch returns before a task starts, so the task can read the last
                // element without another count check.
                if (e.CommentDataList.Count == 0)
                {
                    return;
                }

                // The surrounding try/catch covers only starting the task; an exception inside the
                // task ends it, and the finally below still clears the flag.
                Task.Factory.StartNew(() =>
                {
                    // The list is locked both for itself, which tasks and a disconnect change at once, and
                    // for the busy flag, so only one task can find the flag clear and set it.
                    lock (commented_no_list)
                    {
                        if (commenting)
                        {
                            // While busy, every number in the batch is recorded, so none of these
                            // comments gets a reply later either.
                            foreach (NicoLibrary.NicoLiveData.LiveCommentData data in e.CommentDataList)
                            {
                                commented_no_list.Add(data.No);
                            }
                            return;
                        }
                        commenting = true;
                    }
                    try
                    {
                        // Only the newest comment of the batch is considered; earlier ones in the
                        // same batch get no reply.
                        NicoLibrary.NicoLiveData.LiveCommentData comment_data = e.CommentDataList[e.CommentDataList.Count - 1];

                        bool commented = false;
                        // A number already in the list means this comment was handled or arrived
                        // while busy, so nothing is sent.
                        lock (commented_no_list)
                        {
                            foreach (string no in commented_no_list)
                            {
                                if (no == comment_data.No)
                                {
                                    commented = true;
                                    break;
                                }
                            }
                        }

                        if (commented)
                        {
                            commenting = false;
                            return;
                        }

                        // Each branch builds one post at a time in this variable.
                        string line = "";

                        // Top ten: the keyword with full-width or half-width digits, or spelled
                        // out, in katakana or hiragana.
                        if (comment_data.Comment.Contains("トップ１０") || comment_data.Comment.Contains("トップ10") || comment_data.Comment.Contains("トップテン") ||
                            comment_data.Comment.Contains("とっぷ１０") || comment_data.Comment.Contains("とっぷ10") || comment_data.Comment.Contains("とっぷてん"))
                        {
                            // The number is recorded before the fetch, so a later batch ending
                            // with the same comment is skipped even while this reply is still
                            // being posted.
                            lock (commented_no_list)
                                commented_no_list.Add(comment_data.No);
                            string[] rating_lines = getHttp(HOST + "reating_ncv?" + System.Environment.TickCount).Replace("\r\n", "\n").Split('\n');
                            // count starts at 1 and the loop stops once it passes 10, so at most
                            // ten non-empty rows are sent; a page with fewer rows sends all of
                            // them.
                            int count = 1;
                            // Rows are posted in page order, so the first N rows are taken as the top
                            // N; empty rows, such as the one after the final newline or the whole of a
                            // page that failed to load, are skipped.
                            foreach (string rating_line in rating_lines)
                            {
                                if (rating_line.Trim() == "")
                                    continue;
                                if (Form_Setting.Setting.is_perm && Form_Setting.Setting.is_owner)
                                {
                                    line += "/perm ";
                                }
                                line += rating_line;
                                // Waits 1.5 s before every post, so ten rows take at least 15 s.
                                // All that time the busy flag stays set and new comments are only
                                // recorded.
                                System.Threading.Thread.Sleep(1500);
                                if (Form_Setting.Setting.is_owner)
                                {
                                    host.SendOwnerComment(line);
                                }
                                else
                                {
                                    host.SendComment(line);
                                }
                                prev_comment_time = DateTime.Now;
                                ++count;
                                // Reset so each post carries exactly one row with its own /perm
                                // prefix.
                                line = "";
                                if (count > 10)
                                    break;
                            }
                        }
                        else if (comment_data.Comment.Contains("トップ５") || comment_data.Comment.Contains("トップ5") || comment_data.Comment.Contains("とっぷ５") || comment_data.Comment.Contains("とっぷ5"))
                        {
                            // Top five: the same loop as the top-ten branch, stopping after five
                            // rows.
                            lock (commented_no_list)
                                commented_no_list.Add(comment_data.No);
                            string[] rating_lines = getHttp(HOST + "reating_ncv? " + System.Environment.TickCount).Replace("\r\n", "\n").Split('\n');
                            int count = 1;
                            foreach (string rating_line in rating_lines)
                            {
                                if (rating_line.Trim() == "")
                                    continue;
                                if (Form_Setting.Setting.is_perm && Form_Setting.Setting.is_owner)
                                {
                                    line += "/perm ";
                                }
                                line += rating_line;
                                System.Threading.Thread.Sleep(1500);
                                if (Form_Setting.Setting.is_owner)
                                {
                                    host.SendOwnerComment(line);
                                }
                                else
                                {
                                    host.SendComment(line);
                                }
                                prev_comment_time = DateTime.Now;
                                ++count;
                                line = "";
                                if (count > 5)
                                    break;
                            }
                        }
                        else if (comment_data.Comment.Contains("トップ３") || comment_data.Comment.Contains("トップ3") || comment_data.Comment.Contains("とっぷ３") || comment_data.Comment.Contains("とっぷ3"))
                        {
                            // Top three: the same loop again, stopping after three rows.
                            lock (commented_no_list)
                                commented_no_list.Add(comment_data.No);
                            string[] rating_lines = getHttp(HOST + "reating_ncv?" + System.Environment.TickCount).Replace("\r\n", "\n").Split('\n');
                            int count = 1;
                            foreach (string rating_line in rating_lines)
                            {
                                if (rating_line.Trim() == "")
                                    continue;
                                if (Form_Setting.Setting.is_perm && Form_Setting.Setting.is_owner)
                                {
                                    line += "/perm ";
                                }
                                line += rating_line;
                                System.Threading.Thread.Sleep(1500);
                                if (Form_Setting.Setting.is_owner)
                                {
                                    host.SendOwnerComment(line);
                                }
                                else
                                {
                                    host.SendComment(line);
                                }
                                prev_comment_time = DateTime.Now;
                                ++count;
                                line = "";
                                if (count > 3)
                                    break;
                            }
                        }
                        else if (comment_data.Comment.Contains("の現在レート") || comment_data.Comment.Contains("の現在のレート") || comment_data.Comment.Contains("の現在ランク") || comment_data.Comment.Contains("の現在のランク") ||
                            (comment_data.Comment.Contains("のレート") && !comment_data.Comment.Contains("現在のレート") && !comment_data.Comment.Contains("主の")) ||
                            (comment_data.Comment.Contains("のランク") && !comment_data.Comment.Contains("現在のランク") && !comment_data.Comment.Contains("主の")))
                        {
                            // A named player's rating or rank, as 'Xの現在レート' and similar, or
                            // 'Xのレート'/'Xのランク' without 現在のレート, 現在のランク or 主の.
                            lock (commented_no_list)
                                commented_no_list.Add(comment_data.No);
                            // Strips the question phrasings, 現在, 主の and question marks to leave
                            // the name to search for. For example, 'abcの現在レートは？' loses 'の現在レートは？'
                            // and leaves 'abc'. If nothing is left, the empty string is contained
                            // in every row, so the first row of the page is sent, even an empty
                            // one.
                            string rating_to_search = comment_data.Comment.Replace("の現在レートは？", "").Replace("の現在のレートは？", "").Replace("の現在ランクは？", "").Replace("の現在のランクは？", "").Replace("現在の", "").Replace("現在", "").Replace("主の", "").Replace("のレートは？", "").Replace("のレートは？", "").Replace("のランクは？", "").Replace("のランクは？", "").Replace("のレートは", "").Replace("のレートは", "").Replace("のランクは", "").Replace("のランクは", "").Replace("のレート", "").Replace("のレート", "").Replace("のランク", "").Replace("のランク", "").Replace("は？", "").Replace("？", "").Trim();

                            foreach (string rating_line in getHttp(HOST + "reating_ncv?" + System.Environment.TickCount).Replace("\r\n", "\n").Split('\n'))
                            {
                                // Plain substring match: the first row containing the name
                                // anywhere is sent.
                                if (rating_line.Contains(rating_to_search))
                                {
                                    if (Form_Setting.Setting.is_perm && Form_Setting.Setting.is_owner)
                                    {
                                        line += "/perm ";
                                    }
                                    line += rating_line;
                                    if (Form_Setting.Setting.is_owner)
                                    {
                                        host.SendOwnerComment(line);
                                    }
                                    else
                                    {
                                        host.SendComment(line);
                                    }
                                    prev_comment_time = DateTime.Now;
                                    break;
                                }
                            }

                            // Tries the full list only when the first page sent nothing for this
                            // name.
                            if (line == "")
                            {
                                foreach (string rating_line in getHttp(HOST + "reating_ncv_all?" + System.Environment.TickCount).Replace("\r\n", "\n").Split('\n'))
                                {
                                    if (rating_line.Contains(rating_to_search))
                                    {
                                        if (Form_Setting.Setting.is_perm && Form_Setting.Setting.is_owner)
                                        {
                                            line += "/perm ";
                                        }
                                        line += rating_line;
                                        if (Form_Setting.Setting.is_owner)
                                        {
                                            host.SendOwnerComment(line);
                                        }
                                        else
                                        {
                                            host.SendComment(line);
                                        }
                                        prev_comment_time = DateTime.Now;
                                        break;
                                    }
                                }
                            }
                        }
                        else if (comment_data.Comment.Contains("現在ランク") || comment_data.Comment.Contains("現在のランク") || comment_data.Comment.Contains("現在レート") || comment_data.Comment.Contains("現在のレート") || comment_data.Comment.Contains("レートは") || comment_data.Comment.Contains("ランクは") )
                        {
                            lock (commented_no_list)
                                commented_no_list.Add(comment_data.No);
                            // Read when the comment is handled, so a login_id changed in settings
                            // takes effect on the next request.
                            string id = Form_Setting.Setting.login_id.Trim();

                            foreach (string rating_line in getHttp(HOST + "reating_ncv?" + System.Environment.TickCount).Replace("\r\n", "\n").Split('\n'))
                            {
                                if (id != "" && rating_line.Contains(id))
                                {
                                    if (Form_Setting.Setting.is_perm && Form_Setting.Setting.is_owner)
                                    {
                                        line += "/perm ";
                                    }
                                    line += rating_line;
                                    if (Form_Setting.Setting.is_owner)
                                    {
                                        host.SendOwnerComment(line);
                                    }
                                    else
                                    {
                                        host.SendComment(line);
                                    }
                                    prev_comment_time = DateTime.Now;
                                    break;
                                }
                            }

                            if (line == "")
                            {
                                foreach (string rating_line in getHttp(HOST + "reating_ncv_all?" + System.Environment.TickCount).Replace("\r\n", "\n").Split('\n'))
                                {
                                    if (id != "" && rating_line.Contains(id))
                                    {
                                        if (Form_Setting.Setting.is_perm && Form_Setting.Setting.is_owner)
                                        {
                                            line += "/perm ";
                                        }
                                        line += rating_line;
                                        if (Form_Setting.Setting.is_owner)
                                        {
                                            host.SendOwnerComment(line);
                                        }
                                        else
                                        {
                                            host.SendComment(line);
                                        }
                                        prev_comment_time = DateTime.Now;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Also reached when the task body throws, such as on a failed send, so the busy
                        // flag is never left set.
                        commenting = false;
                    }
                    return;
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends a GET to url and returns the body decoded as Shift_JIS. Any exception, such as a
        /// network failure or an error status raised by GetResponse, gives an empty string, so
        /// callers treat a failed fetch as a page with one empty row.
        /// </summary>
        private string getHttp(string url)
        {
            try
            {
                HttpWebRequest httpWR = (HttpWebRequest)WebRequest.Create(url); httpWR.Method = "GET";
                // The using blocks close the reader and the response once the text is read,
                // including when reading throws.
                using (HttpWebResponse response = (HttpWebResponse)httpWR.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.GetEncoding("shift_jis")))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Set to DateTime.Now after each reply to a comment request; null until the first one is
        /// sent.
        /// </summary>
        private DateTime? prev_comment_time = null;

        /// <summary>
        /// Backing field for Host; every handler and Run call through it.
        /// </summary>
        private IPluginHost host;

        /// <summary>
        /// The open settings window, or null when none is open; Run and form_FormClosing keep it in
        /// step.
        /// </summary>
        Form_Setting m_setting_form = null;
    }
}
