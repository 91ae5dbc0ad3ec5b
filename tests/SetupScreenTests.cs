/*
 * Drives the setup form in-process against the ini shared through IniInfo. Values are seeded with
 * Write, the form is shown so it loads them, and its controls are read and changed through their
 * private fields. Read then checks what Apply and OK stored. The steps run in one fixed order
 * (load, edit, Apply, then a refused OK), so each step sees the ini left by the one before.
 */
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using nsSvcMHttp;
using Xunit;

namespace MHttp.Tests
{
    // the setup screen on the display from .ci/run, with the mhttp.ini of the test's output folder
    public class SetupScreenTests
    {
        /// <summary>
        /// Reads a private instance field by name through reflection; a misspelt name makes
        /// GetField return null, and the GetValue call then throws, failing the test.
        /// </summary>
        private static T Member<T>(object obj, string strName)
        {
            return (T)obj.GetType().GetField(strName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(obj);
        }

        /// <summary>
        /// The value is boxed into an object because WriteIni takes it by ref as object, and a
        /// false result from the write fails the test at once.
        /// </summary>
        private static void Write(int nIndex, string strValue)
        {
            using (var ini = new IniInfo())
            {
                object obj = strValue;
                Assert.True(ini.WriteIni(nIndex, ref obj));
            }
        }

        private static string Read(int nIndex)
        {
            using (var ini = new IniInfo())
            {
                string str = null;
                ini.ReadIni(nIndex, ref str);
                return str;
            }
        }

        [Fact]
        public void ScreenLoadsTheIniAndApplySavesPortAndAccessControl()
        {
            string strDir = ServiceRun.NewTempDir();
            Write(IniInfo.KeyTable.STR_HTTPFILE_TOPDIR, strDir);
            Write(IniInfo.KeyTable.STR_HTTPFILE_PORT, "8080");
            Write(IniInfo.KeyTable.STR_HTTPFILE_ACCEPT_MODE, "permit");
            Write(IniInfo.KeyTable.STR_HTTPFILE_ACCEPT_DOMAIN, "192.168.0.0/16;deny:example.com");

            using (var frm = new frmSetup())
            {
                // Show raises the form's Load and DoEvents pumps pending messages, so the ini
                // values are on the controls before they are checked.
                frm.Show();
                Application.DoEvents();
                Assert.Equal(strDir, Member<TextBox>(frm, "txtHttp1_Dir").Text);
                var lvw = Member<ListView>(frm, "lvwHttp2_Acl");
                Assert.Equal("192.168.0.0/16", lvw.Items[0].SubItems[1].Text);
                Assert.Equal("禁止", lvw.Items[0].Text);
                Assert.Equal("example.com", lvw.Items[1].SubItems[1].Text);
                // Apply is expected disabled right after loading, and again once it has saved.
                Assert.False(Member<Button>(frm, "cmdApply").Enabled);

                Member<TextBox>(frm, "txtHttp1_Port").Text = "8123";
                // The access-control controls are set only after their tab is selected and
                // messages are pumped.
                Member<TabControl>(frm, "tabControl1").SelectedIndex = 2;
                Application.DoEvents();
                Member<CheckBox>(frm, "chkHttp2_Deny").Checked = true;
                lvw.Items[1].Selected = true;
                Member<Button>(frm, "cmdHttp2_Up").PerformClick();
                Member<Button>(frm, "cmdHttp2_New").PerformClick();
                var frmEdit = Member<frmHttp2Edit>(frm, "m_frmHttp2Edit");
                frmEdit.SetCtrl(2, 1, "10.1.2.0/24");
                Member<Button>(frmEdit, "cmdOK").PerformClick();
                Member<Button>(frm, "cmdApply").PerformClick();
                Application.DoEvents();

                Assert.Equal("8123", Read(IniInfo.KeyTable.STR_HTTPFILE_PORT));
                Assert.Equal("deny", Read(IniInfo.KeyTable.STR_HTTPFILE_ACCEPT_MODE));
                Assert.Equal("example.com;deny:192.168.0.0/16;deny:10.1.2.0/24;permit", Read(IniInfo.KeyTable.STR_HTTPFILE_ACCEPT_DOMAIN));
                Assert.False(Member<Button>(frm, "cmdApply").Enabled);

                // OK with a port out of range: the message is closed, the screen stays and nothing is saved
                // the first edit enables OK at once
                Member<TextBox>(frm, "txtHttp1_Port").Text = "70000";
                Assert.True(Member<Button>(frm, "cmdOK").Enabled);
                // The message box is modal, so PerformClick would block on it. The timer's ticks
                // are handled inside the box's own message loop, and the tick closes the form
                // whose type name is MessageBoxForm, so the click can return.
                var timer = new Timer { Interval = 200 };
                timer.Tick += (o, e) =>
                {
                    foreach (Form f in Application.OpenForms)
                        if (f.GetType().Name == "MessageBoxForm") { f.Close(); break; }
                };
                timer.Start();
                Member<Button>(frm, "cmdOK").PerformClick();
                timer.Stop();
                // The form still being visible and the port still reading 8123 show that the
                // refused OK neither closed the form nor wrote anything.
                Assert.True(frm.Visible);
                Assert.Equal("8123", Read(IniInfo.KeyTable.STR_HTTPFILE_PORT));
                frm.Close();
            }
            Directory.Delete(strDir, true);
        }
    }
}
