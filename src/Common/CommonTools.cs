/*
 * Static helpers that show modal error and warning message boxes from any thread, plus a character
 * substitution that maps printable ASCII to other printable ASCII.
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace BrakeCheckConnected.Common
{
    public static class CommonTools
    {
        private delegate void ShowMessageDelegate(Form owner, string message, string caption);

        public static void ShowMessageError(string message, string caption)
        {
            CommonTools.ShowMessageError(null, message, caption);
        }

        public static void ShowMessageError(Form owner, string message, string caption)
        {
            // Off the owner's UI thread, the call re-enters itself through Invoke on that thread,
            // where InvokeRequired is false and the box is shown; with no owner, no marshalling is
            // done.
            if ((owner != null) && owner.InvokeRequired)
            {
                owner.Invoke(new ShowMessageDelegate(CommonTools.ShowMessageError), owner, message, caption);
            }
            else
            {
                MessageBox.Show(owner, message, caption, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        public static void ShowMessageExclamation(string message, string caption)
        {
            CommonTools.ShowMessageExclamation(null, message, caption);
        }

        public static void ShowMessageExclamation(Form owner, string message, string caption)
        {
            if ((owner != null) && owner.InvokeRequired)
            {
                owner.Invoke(new ShowMessageDelegate(CommonTools.ShowMessageExclamation), owner, message, caption);
            }
            else
            {
                MessageBox.Show(owner, message, caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }
        public static string DecodeMessage(string message)
        {
            bool hasBlank = false;
            string retMessage = message;

            // Every "blank" is stripped before decoding and a single "blank" is appended
            // afterwards, so the marker comes out untranslated.
            if(message.Contains("blank"))
            {
                hasBlank = true;
                message = message.Replace("blank", "");
            }

            byte[] encodedBytes = Encoding.ASCII.GetBytes(message);
            byte[] decodedBytes = new byte[encodedBytes.Length];
            int index = 0;

            foreach (byte encoded in encodedBytes)
            {
                int value = encoded;

                // Only bytes 32 to 126 are remapped: the steps transpose the 95 positions as a 5
                // by 19 grid, shift them down by 5 and reflect them, so results stay in 32 to 126.
                // For 'A' (65), position 33 becomes 6 + 3*19 = 63, then 58, then 126 - 58 = 68,
                // which is 'D'.
                if (encoded >= 32 && encoded <= 126)
                {
                    int position = encoded - 32;
                    position = position / 5 + position % 5 * 19;
                    position = (position - 5 + 95) % 95;
                    value = 126 - position;
                }

                decodedBytes[index++] = (byte)value;
                retMessage = Encoding.ASCII.GetString(decodedBytes, 0, decodedBytes.Length);
            }

            if (hasBlank)
            {
                retMessage += "blank";
            }

            return retMessage;
        }
    }
}
