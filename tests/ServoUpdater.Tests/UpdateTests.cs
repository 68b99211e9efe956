/*
 * xUnit tests that press Form1's button1 and check what the update does to the FTDI class's static
 * state. Each test gets its own temporary working folder, where an S-A601.bin may be written. Each
 * test also resets InBootLoader and APROM, which otherwise persist across tests in the process.
 * PressUpdate answers every message box from a timer, records its text, and returns label1's text
 * once the click has finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using FTD2XX_NET;
using Xunit;

namespace ServoUpdater.Tests
{
    /// <summary>
    /// Form1のアップデート処理をスタンドインのアダプタとサーボで試す
    /// </summary>
    public class UpdateTests : IDisposable
    {
        // 確認メッセージ
        const string CHECK_UPDATE = "アップデートを開始しますか？";

        // テストごとの作業フォルダ (Form1はここでS-A601.binを探す)
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        // 書き込み前のAPROM
        readonly byte[] before = new byte[] { 1, 2, 3 };
        // 表示されたメッセージの本文
        readonly List<string> messages = new List<string>();

        public UpdateTests()
        {
            Directory.CreateDirectory(dir);
            Directory.SetCurrentDirectory(dir);
            // サーボをアプリケーション動作に戻す
            FTDI.InBootLoader = false;
            // before is one fixed array object, so Cancel and MissingFile can use Assert.Same;
            // FTDI replaces APROM with a new array only when a CMD_UPDATE_APROM packet arrives.
            FTDI.APROM = before;
        }

        public void Dispose()
        {
            // Leaving the folder first means it is no longer the process's working directory when
            // it is deleted.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Update_WritesFileIntoServo()
        {
            // 56の倍数でない長さ
            byte[] bin = new byte[1000];
            // Seed 1 gives the same bytes on every run, and 1000 = 48 + 17 × 56 fills one first
            // packet and seventeen continuations.
            new Random(1).NextBytes(bin);
            File.WriteAllBytes(Path.Combine(dir, "S-A601.bin"), bin);

            Assert.Equal("書き込み完了", PressUpdate(DialogResult.OK));
            Assert.Equal(new[] { CHECK_UPDATE, "アップデートが完了しました" }, messages);
            // Assert.Equal compares the arrays element by element, so every written byte must
            // match.
            Assert.Equal(bin, FTDI.APROM);
        }

        [Fact]
        public void Cancel_LeavesServoUntouched()
        {
            File.WriteAllBytes(Path.Combine(dir, "S-A601.bin"), new byte[100]);

            Assert.Equal("書き込みキャンセル", PressUpdate(DialogResult.Cancel));
            Assert.Equal(new[] { CHECK_UPDATE }, messages);
            Assert.False(FTDI.InBootLoader);
            Assert.Same(before, FTDI.APROM);
        }

        [Fact]
        public void MissingFile_ShowsWriteError()
        {
            PressUpdate(DialogResult.OK);

            Assert.Equal(new[] { CHECK_UPDATE, "書き込みに失敗しました" }, messages);
            Assert.Same(before, FTDI.APROM);
        }

        [Fact]
        public void SilentServo_ShowsServoError()
        {
            // ブートローダのままのサーボはS.BUSに答えない
            FTDI.InBootLoader = true;

            Assert.Equal("サーボ返答無し", PressUpdate(DialogResult.OK));
            Assert.Equal(new[] { CHECK_UPDATE, "サーボが応答しません" }, messages);
        }

        /// <summary>
        /// Form1を表示してbutton1を押し、メッセージボックスの本文を記録して答える
        /// (最初の確認にはconfirm、それ以降はOK)
        /// </summary>
        /// <returns>終了時のlabel1</returns>
        string PressUpdate(DialogResult confirm)
        {
            using (Form1 form = new Form1())
            using (Timer timer = new Timer())
            {
                // A modal box blocks the click handler, but the box's own message loop still
                // dispatches timer ticks, so each tick can find and close open boxes.
                timer.Interval = 50;
                timer.Tick += (sender, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        // Skipping boxes whose DialogResult is already set keeps a box that has
                        // not closed yet from being recorded twice.
                        if (box == form || box.DialogResult != DialogResult.None)
                            continue;
                        // Monoのメッセージボックスは本文を描画するだけなのでUIAMessageから読む
                        PropertyInfo text = box.GetType().GetProperty("UIAMessage", BindingFlags.Instance | BindingFlags.NonPublic);
                        messages.Add((string)text.GetValue(box));
                        // Only the first box, the start confirmation, gets confirm; later boxes
                        // are acknowledged with OK.
                        box.DialogResult = messages.Count == 1 ? confirm : DialogResult.OK;
                    }
                };
                Control label = form.Controls["label1"];
                form.Show();
                timer.Start();
                ((Button)form.Controls["button1"]).PerformClick();
                return label.Text;
            }
        }
    }
}
