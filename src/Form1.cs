/*
 * Runs a one-button firmware update of a servo, all inside the click handler on the UI thread.
 * After the user confirms, an SBUS link at 9.6 kbps reads and then sets write protection and
 * switches the servo to boot mode. An ISP connection then checks the boot loader, syncs packet
 * numbers and writes S-A601.bin from the working directory as a first block followed by further
 * blocks. It then runs APROM and reopens SBUS to check that the write-protection read succeeds
 * again.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace ServoUpdater
{
    public partial class Form1 : Form
    {
        // バイナリファイル名
        const string bin_name = "S-A601.bin";
        // リトライ回数
        const byte retry_count = 5;

        public Form1()
        {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // 開始確認
            if (!Message.Show(Message.TYPE.CHECK_UPDATE))
            {
                label1.Text = "書き込みキャンセル";
                // Refresh repaints the label at once, because the handler keeps the UI thread busy
                // until it returns.
                label1.Refresh();
                return;
            }

            label1.Text = "書き込み準備中...";
            label1.Refresh();

            // Disabled to block a second run while a port is in use. Each error path after this
            // re-enables it, and the success path closes the form instead.
            button1.Enabled = false;

            // 9.6Kbps書き込み保護読み取り
            SBUS sbus = new SBUS();

            // This sbus object is closed before boot mode and opened again for the final check.
            if (!sbus.OpenPort_9_6K())
            {
                // error
                Message.Show(Message.TYPE.ERROR_COM);
                button1.Enabled = true;
                return;
            }

            // Allows up to five attempts, and break leaves the loop on the first successful read.
            // A failure on the last attempt (retry 4) reports no servo response, closes the port
            // and aborts.
            for (int retry = 0; retry < retry_count; retry++)
            {
                if (sbus.Read_WriteProtection())
                    break;

                if (retry == (retry_count - 1))
                {
                    // error
                    label1.Text = "サーボ返答無し";
                    label1.Refresh();
                    Message.Show(Message.TYPE.ERROR_SERVO);
                    button1.Enabled = true;
                    sbus.ClosePort();
                    return;
                }
            }

            // 9.6Kbps書き込み禁止
            if (!sbus.Enable_WriteProtection())
            {
                // error
                Message.Show(Message.TYPE.ERROR_WRITE);
                button1.Enabled = true;
                sbus.ClosePort();
                return;
            }

            // 9.6Kbps書き込み有効==>ブートモード
            if (!sbus.Enable_BootMode())
            {
                // error
                Message.Show(Message.TYPE.ERROR_WRITE);
                button1.Enabled = true;
                sbus.ClosePort();
                return;
            }

            // The SBUS link is closed before the ISP connection is opened.
            sbus.ClosePort();

            // ブートモード
            ISP isp = new ISP();

            if (!isp.OpenPort_9_6K())
            {
                // error
                Message.Show(Message.TYPE.ERROR_WRITE);
                button1.Enabled = true;
                return;
            }

            if (!isp.IsRunningISP())
            {
                // error
                Message.Show(Message.TYPE.ERROR_WRITE);
                button1.Enabled = true;
                isp.ClosePort();
                return;
            }

            if (!isp.SyncPacketNumber())
            {
                // error
                Message.Show(Message.TYPE.ERROR_WRITE);
                button1.Enabled = true;
                isp.ClosePort();
                return;
            }

            string current_dir = Directory.GetCurrentDirectory();
            // The file is looked up by its fixed name in the current working directory, which can
            // differ from the folder of the executable.
            if (!File.Exists(current_dir + "\\" + bin_name))
            {
                // error
                Message.Show(Message.TYPE.ERROR_WRITE);
                button1.Enabled = true;
                isp.ClosePort();
                return;
            }

            var bin_data = File.ReadAllBytes(current_dir+"\\"+bin_name);

            label1.Text = "書き込み中...";
            label1.Refresh();
            progressBar1.Minimum = 0;
            // Progress is counted in file bytes, so the maximum is the file length.
            progressBar1.Maximum = bin_data.Length;
            progressBar1.Value = 0;

            if (!isp.UpdateAPROM_First(bin_data))
            {
                // error
                Message.Show(Message.TYPE.ERROR_WRITE);
                button1.Enabled = true;
                isp.ClosePort();
                return;
            }

            // Blocks after the first start at FIRST_DATA_SIZE and advance by NEXT_DATA_SIZE. For
            // example, if these were 48 and 56 and the file held 200 bytes, blocks would start at
            // 48, 104 and 160.
            for (uint Address = ISP.FIRST_DATA_SIZE; Address < bin_data.Length; Address = Address + ISP.NEXT_DATA_SIZE)
            {
                if (!isp.UpdateAPROM_AfterSecond(bin_data, Address))
                {
                    // error
                    Message.Show(Message.TYPE.ERROR_WRITE);
                    button1.Enabled = true;
                    isp.ClosePort();
                    return;
                }
                // The bar shows the start address of the block just written, so it reaches the
                // maximum only after the loop.
                progressBar1.Value = (int)Address;
                progressBar1.Update();
            }

            progressBar1.Value = progressBar1.Maximum;
            progressBar1.Update();

            // The result of RunAPROM is not checked, and success is judged only by the SBUS
            // read-back below.
            isp.RunAPROM();
            isp.ClosePort();

            label1.Text = "書き込み確認中...";
            label1.Refresh();

            // 9.6Kbps書き込み保護読み取り
            if (!sbus.OpenPort_9_6K())
            {
                // error
                Message.Show(Message.TYPE.ERROR_WRITE);
                button1.Enabled = true;
                return;
            }

            // Same five-attempt pattern as before, but a final failure here reports a write error
            // instead of no servo response.
            for (int retry = 0; retry < retry_count; retry++)
            {
                if (sbus.Read_WriteProtection())
                    break;

                if (retry == (retry_count - 1))
                {
                    // error
                    Message.Show(Message.TYPE.ERROR_WRITE);
                    button1.Enabled = true;
                    sbus.ClosePort();
                    return;
                }
            }

            sbus.ClosePort();

            label1.Text = "書き込み完了";
            label1.Refresh();

            // 終了メッセージ
            Message.Show(Message.TYPE.DONE_UPDATE);
            // Closing the form after the done message ends the session, so the button is not
            // re-enabled on success.
            Close();
        }

        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
        }

        private DialogResult Infomation()
        {
            return DialogResult.OK;
        }
    }
}
