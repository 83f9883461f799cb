/*
 * Tests the plug-in end to end against the stub host and the stub rating server. A static
 * constructor writes two rating pages to a temporary folder and starts one server for all tests.
 * Each test gets a new host and plug-in but shares the static Form_Setting.Setting, so every field
 * is reset first. Posts are read back from console output, because the stub host prints each
 * SendComment and SendOwnerComment call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Stubs;
using Xunit;
using 将棋生主ランクNCV;

public class RatingInfoPluginTests
{
    /// <summary>
    /// The GUID makes the folder unique to this run, so pages from other runs are never served.
    /// </summary>
    static readonly string pages = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rating_pages_" + Guid.NewGuid())).FullName;
    static readonly int port = FreePort();

    static RatingInfoPluginTests()
    {
        // The first page has four rows and the second has rows 1 and 120, so a name found only in
        // the second page shows the fallback lookup.
        File.WriteAllText(Path.Combine(pages, "reating_ncv.txt"), "1位 山田太郎 R1850\r\n2位 佐藤花子 R1800\r\n3位 中村五郎 R1750\r\n4位 鈴木次郎 R1700\r\n");
        File.WriteAllText(Path.Combine(pages, "reating_ncv_all.txt"), "1位 山田太郎 R1850\r\n120位 田中一郎 R1200\r\n");
        RatingServer.Start(port, pages);
    }

    /// <summary>
    /// Binding to port 0 makes the OS choose a free loopback port, which is released again before
    /// it is returned.
    /// </summary>
    static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int free = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return free;
    }

    readonly StringWriter output = new StringWriter();
    readonly TextWriter console;
    Host host;
    RatingInfoPlugin plugin;

    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before every test.
    /// </summary>
    public RatingInfoPluginTests()
    {
        console = TextWriter.Synchronized(output);
        Console.SetOut(console);
        Environment.SetEnvironmentVariable("RATING_HOST", "http://127.0.0.1:" + port + "/p/reating/");
        // The surrounding spaces are deliberate: the own-row tests still expect the row "3位 中村五郎
        // R1750".
        Form_Setting.Setting.login_id = " 中村五郎 ";
        Form_Setting.Setting.is_update = false;
        Form_Setting.Setting.is_auto_comment = true;
        Form_Setting.Setting.is_perm = false;
        Form_Setting.Setting.is_owner = false;
        StartPlugin();
    }

    void StartPlugin()
    {
        host = new Host(new Form());
        plugin = new RatingInfoPlugin { Host = host };
        plugin.AutoRun();
    }

    // Waits up to timeout ms for count posts, and returns all posts seen by then.
    List<string> Posts(int count, int timeout = 10000)
    {
        // Polls every 20 ms and returns as soon as count lines exist. Asking for more posts than
        // expected waits out the whole timeout, which is how tests check that no extra post
        // arrives; for example, Posts(4, 7000) must still return exactly three lines.
        Stopwatch watch = Stopwatch.StartNew();
        while (Lines().Count < count && watch.ElapsedMilliseconds < timeout)
        {
            Thread.Sleep(20);
        }
        return Lines();
    }

    List<string> Lines()
    {
        lock (console)
        {
            // Each post is one WriteLine, so after empty entries are dropped, each line is one
            // post.
            return output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }
    }

    [Fact]
    public void Settings_window_opens_once_and_ok_saves_its_values()
    {
        Form_Setting.Setting.login_id = "before";
        // The second Run must not open a second window, which Single() checks.
        plugin.Run();
        plugin.Run();
        Form_Setting form = Application.OpenForms.OfType<Form_Setting>().Single();
        TextBox login_id = (TextBox)form.Controls["textBox_login_id"];
        Assert.Equal("before", login_id.Text);

        string id = "id" + Guid.NewGuid();
        login_id.Text = id;
        foreach (CheckBox check in form.Controls.OfType<CheckBox>())
        {
            // Starting from false, true, false, false, the toggle gives is_update true,
            // is_auto_comment false, is_perm true and is_owner true, which both the shared object
            // and the reloaded file must show.
            check.Checked = !check.Checked;
        }
        ((Button)form.Controls["button_ok"]).PerformClick();

        Assert.Empty(Application.OpenForms.OfType<Form_Setting>());
        Setting loaded = Setting.Load();
        foreach (Setting setting in new[] { Form_Setting.Setting, loaded })
        {
            Assert.Equal(id, setting.login_id);
            Assert.True(setting.is_update && !setting.is_auto_comment && setting.is_perm && setting.is_owner);
        }

        plugin.Run();
        Application.OpenForms.OfType<Form_Setting>().Single().Close();
    }

    [Fact]
    public void Connect_announces_the_source_then_posts_the_own_row()
    {
        host.Connect();
        Assert.Equal(new[] { "comment: http://127.0.0.1:" + port + "/p/reating/から情報取得中", "comment: 3位 中村五郎 R1750" }, Posts(2));
    }

    [Fact]
    public void Hourly_tick_skips_the_first_tick_then_posts_the_own_row()
    {
        Form_Setting.Setting.is_update = true;
        // The timer handler is private, so it is called through reflection with a null sender and
        // null arguments. The first call must post nothing within one second; the second must post
        // the own row.
        MethodInfo tick = typeof(RatingInfoPlugin).GetMethod("timer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance);
        tick.Invoke(plugin, new object[] { null, null });
        Assert.Empty(Posts(1, 1000));
        tick.Invoke(plugin, new object[] { null, null });
        Assert.Equal(new[] { "comment: 3位 中村五郎 R1750" }, Posts(1));
    }

    [Fact]
    public void Top_3_posts_the_first_three_rows_in_page_order()
    {
        host.Comment("1", "トップ3");
        Assert.Equal(new[] { "comment: 1位 山田太郎 R1850", "comment: 2位 佐藤花子 R1800", "comment: 3位 中村五郎 R1750" }, Posts(4, 7000));
    }

    [Fact]
    public void Named_player_rating_posts_that_players_row()
    {
        host.Comment("1", "山田のレートは？");
        Assert.Equal(new[] { "comment: 1位 山田太郎 R1850" }, Posts(1));
    }

    [Fact]
    public void A_name_missing_from_reating_ncv_is_found_in_reating_ncv_all()
    {
        host.Comment("1", "田中のレートは？");
        Assert.Equal(new[] { "comment: 120位 田中一郎 R1200" }, Posts(1));
    }

    class FailingWriter : StringWriter
    {
        public readonly ManualResetEventSlim Written = new ManualResetEventSlim();
        /// <summary>
        /// Host.SendComment calls Console.WriteLine(string), so the first send signals and then
        /// throws.
        /// </summary>
        public override void WriteLine(string value) { Written.Set(); throw new IOException("send failed"); }
    }

    [Fact]
    public void Current_rating_posts_the_own_row_also_after_a_failed_send()
    {
        FailingWriter failing = new FailingWriter();
        Console.SetOut(failing);
        host.Comment("1", "現在のレートは？");
        Assert.True(failing.Written.Wait(10000));
        Console.SetOut(console);
        // Each retry uses a new comment number, because a number that has already been seen is not
        // answered again.
        for (int no = 2; Lines().Count == 0 && no < 50; no++)
        {
            host.Comment(no.ToString(), "現在のレートは？");
            Thread.Sleep(200);
        }
        Assert.Equal("comment: 3位 中村五郎 R1750", Posts(1).FirstOrDefault());
    }

    [Fact]
    public void A_comment_number_is_answered_once_until_disconnect()
    {
        host.Comment("7", "現在のレートは？");
        Assert.Single(Posts(1));
        host.Comment("7", "現在のレートは？");
        // Asking for two posts waits the full second, which confirms the repeated number 7
        // produced nothing.
        Assert.Single(Posts(2, 1000));
        host.DisConnect();
        host.Comment("7", "現在のレートは？");
        // After the disconnect, number 7 is answered again, so the total becomes two.
        Assert.Equal(2, Posts(2).Count);
    }

    [Theory]
    [InlineData(true, true, "owner comment: /perm 3位 中村五郎 R1750")]
    [InlineData(true, false, "owner comment: 3位 中村五郎 R1750")]
    [InlineData(false, true, "comment: 3位 中村五郎 R1750")]
    public void Owner_channel_and_perm_prefix(bool is_owner, bool is_perm, string post)
    {
        Form_Setting.Setting.is_owner = is_owner;
        Form_Setting.Setting.is_perm = is_perm;
        host.Comment("1", "現在のレートは？");
        Assert.Equal(new[] { post }, Posts(1));
    }

    [Fact]
    public void Nothing_is_posted_on_connect_with_auto_comment_off()
    {
        Form_Setting.Setting.is_auto_comment = false;
        host.Connect();
        Assert.Empty(Posts(1, 1000));
    }

    [Fact]
    public void Nothing_is_posted_while_the_server_is_down()
    {
        // A freshly chosen free port has nothing listening, and the plug-in is restarted so that
        // it reads the new address.
        Environment.SetEnvironmentVariable("RATING_HOST", "http://127.0.0.1:" + FreePort() + "/p/reating/");
        StartPlugin();
        host.Comment("1", "現在のレートは？");
        Assert.Empty(Posts(1, 1000));
    }
}
