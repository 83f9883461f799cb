/*
 * Keeps one Setting object shared by the whole process and lets the settings window edit it. The
 * object is read from an XML file beside the plug-in's assembly the first time
 * Form_Setting.Setting is accessed. The window copies the shared values into its controls when it
 * is built. On OK it writes the control values back into that same object, saves it to the file
 * and closes.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace 将棋生主ランクNCV
{
    public partial class Form_Setting : Form
    {
        private static Setting setting = null;

        // 初めて読まれたときに設定ファイルから読み込む
        public static Setting Setting
        {
            get
            {
                if (setting == null)
                {
                    setting = Setting.Load();
                }
                return setting;
            }
        }

        public Form_Setting()
        {
            InitializeComponent();

            textBox_login_id.Text = Setting.login_id;
            checkBox_update.Checked = Setting.is_update;
            checkBox_auto_comment.Checked = Setting.is_auto_comment;
            checkBox_perm.Checked = Setting.is_perm;
            checkBox_owner.Checked = Setting.is_owner;
        }

        private void button_ok_Click(object sender, EventArgs e)
        {
            // Changes reach the shared object only here, so closing the window any other way
            // leaves the settings as they were.
            Setting.login_id = textBox_login_id.Text;
            Setting.is_update = checkBox_update.Checked;
            Setting.is_auto_comment = checkBox_auto_comment.Checked;
            Setting.is_perm = checkBox_perm.Checked;
            Setting.is_owner = checkBox_owner.Checked;
            Setting.Save();
            Close();
        }
    }

    // プラグインの DLL の横の設定ファイルに保存する設定
    public class Setting
    {
        public string login_id = "";
        public bool is_update = false;
        public bool is_auto_comment = false;
        public bool is_perm = false;
        public bool is_owner = false;

        private static string file_path
        {
            // The file sits in the folder of the assembly that defines Setting, whatever the
            // current directory is.
            get { return Path.Combine(Path.GetDirectoryName(typeof(Setting).Assembly.Location), "RatingInfoPlugin.xml"); }
        }

        public static Setting Load()
        {
            // A missing file yields the defaults: an empty login_id and all four flags false.
            if (!File.Exists(file_path))
            {
                return new Setting();
            }
            using (FileStream stream = File.OpenRead(file_path))
            {
                // XmlSerializer sets only the public fields present in the file, so any field
                // absent from an older file keeps its initializer value.
                return (Setting)new XmlSerializer(typeof(Setting)).Deserialize(stream);
            }
        }

        public void Save()
        {
            // File.Create truncates an existing file, so the file holds only the latest save.
            using (FileStream stream = File.Create(file_path))
            {
                new XmlSerializer(typeof(Setting)).Serialize(stream, this);
            }
        }
    }
}
