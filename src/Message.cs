/*
 * Shows a MessageBox for each TYPE under the caption ServoUpdater. CHECK_UPDATE asks with OK and
 * Cancel and returns true only for OK. Every other type shows a single OK button and returns true,
 * so the return value matters only for the confirmation.
 */
using System.Windows.Forms;

namespace ServoUpdater
{
    /// <summary>
    /// メッセージ表示クラス
    /// </summary>
    static class Message
    {
        /// <summary>
        /// メッセージ種類
        /// </summary>
        public enum TYPE
        {
            CHECK_UPDATE,
            ERROR_COM,
            ERROR_SERVO,
            ERROR_WRITE,
            DONE_UPDATE,
        }

        /// <summary>
        /// メッセージ表示関数
        /// </summary>
        /// <param name="type">メッセージ種類</param>
        /// <returns>開始確認はOKでtrue、それ以外は常にtrue</returns>
        public static bool Show(TYPE type)
        {
            string text;
            // Error is the icon for every error type; only the default branch switches to
            // Information.
            MessageBoxIcon icon = MessageBoxIcon.Error;

            switch (type)
            {
                case TYPE.CHECK_UPDATE:
                    // 開始確認 (OK / キャンセル)
                    return MessageBox.Show("アップデートを開始しますか？", "ServoUpdater",
                                            MessageBoxButtons.OKCancel,
                                            MessageBoxIcon.Question) == DialogResult.OK;
                case TYPE.ERROR_COM:
                    text = "USBアダプタが見つかりません";
                    break;
                case TYPE.ERROR_SERVO:
                    text = "サーボが応答しません";
                    break;
                case TYPE.ERROR_WRITE:
                    text = "書き込みに失敗しました";
                    break;
                // DONE_UPDATE, and any value outside the listed names, lands here as the
                // completion message.
                default:
                    text = "アップデートが完了しました";
                    icon = MessageBoxIcon.Information;
                    break;
            }

            MessageBox.Show(text, "ServoUpdater", MessageBoxButtons.OK, icon);
            return true;
        }
    }
}
