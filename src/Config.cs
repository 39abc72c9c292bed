/*
 * Plain data holder with a settable path and an encrypted user-details string.
 */
using System.IO;
using System.Windows.Forms;

namespace MibeTec.App.Win
{
    public class Config
    {
        public string Path { get; set; }
        public string EncryptedUserDetails { get;set; }
    }
}
