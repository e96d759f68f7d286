/*
 * Shows a topmost notification dialog whose text and banner come from popup data. The constructor
 * loads that data from the SCP through NotificationInfo and caches it as popupinfo.xml next to the
 * assembly, using the cached file when the SCP yields nothing. Initalized is set only when data
 * was found and PopupEnabled is true. On Load the message is shown and the banner loaded, and the
 * layout closes the gap when no image loads. The dialog closes only through the OK button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Zalmevik.Cfw;
using System.Reflection;
using System.IO;
using Zalmevik.DirectAudit.Common.Logic;
using System.Xml.Serialization;
using System.Xml;
using Zalmevik.Cfw.Vegas.Common;
using System.Security.Principal;

namespace Zalmevik.DirectAudit
{
    public class NotFoundException : Exception
    {
        public NotFoundException(string message)
            : base(message)
        {
        }
    }
    public partial class Notification : Form
    {
        private const int Distance = 7;
        private const int BannerWidth = 468;
        private const int BannerHeight = 60;
        private const string DefaultBannerFileName = "ZalmevikBannerImagefile.jpg";
        private const string popupDataFileName = "popupinfo.xml";

        /// <summary>
        /// Set only by the OK button; while it is false OnFormClosing cancels every close, such as
        /// Alt+F4 or a Close call from other code.
        /// </summary>
        private bool CloseNow = false;
        public bool Initalized;
        public PopupInfo pInfo;

        public Notification()
        {
            InitializeComponent();

            // Exceptions from loading or saving, such as a missing cache file, are only logged,
            // which leaves pInfo null and Initalized false.
            try
            {
                pInfo = LoadFromSCP();
                if (pInfo == null)
                {
                    Log.Warning("Failed to find SCP for getting notification details.");
                    pInfo = LoadPopupData(GetFullpath(popupDataFileName));
                }
                else
                {
                    Log.Verbose("Saving the notification data");
                    // Each successful SCP read overwrites the cache, so the fallback holds the
                    // last data seen.
                    SavePopupData(GetFullpath(popupDataFileName), pInfo);
                }

            }
            catch (Exception e)
            {
                Log.Verbose("Error getting notification data  Error: {0}" + e.Message);
            }


            if (pInfo == null)
            {
                Log.Error("Failed to find notification data from SCP and file");
                return;
            }


            if (!pInfo.PopupEnabled)
            {
                Log.Verbose("Notification is not enabled.");
                return;
            }
            Initalized = true;
        }

        private void Notification_Load(object sender, EventArgs e)
        {

            BannerImage.Size = new Size(BannerWidth, BannerHeight);
            Message.Text = pInfo.PopupMessage;

            bool bret = LoadImage(pInfo.PopupImage);

            // Without an image the banner's 60 pixels go to the text. The group box moves to the
            // banner's position (4, 5) and grows from 182 to 242 high, and the message box grows
            // from 163 to 223 with its top at 5 + 7 = 12.
            if (!bret)
            {
                BannerImage.Visible = false;

                // move to top
                TextgroupBox.Size =
                    new System.Drawing.Size(TextgroupBox.Size.Width, TextgroupBox.Size.Height + BannerHeight);
                TextgroupBox.Location = BannerImage.Location;

                Message.Size = new System.Drawing.Size(Message.Size.Width, Message.Size.Height + BannerHeight);
                Message.Location = new Point(Message.Location.X, (BannerImage.Location.Y + Distance));
            }
        }

        /// <summary>
        /// Load the popup info from the SCP
        /// </summary>
        /// <returns></returns>
        private PopupInfo LoadFromSCP()
        {
            Log.Verbose("Loading Popup info from SCP");
            NotificationInfo ntInfo = NotificationInfo.LoadNotificationInfo();
            if (ntInfo == null)
                return null;

            PopupInfo ppInfo = ntInfo.GetNotificationPopup();

            Log.Trace("Popup info loading from SCP , Enabled : {0},  message file : {1}, Image file : {2} ",
                ppInfo.PopupEnabled, ppInfo.PopupMessageFile ?? "null", ppInfo.PopupImageFile ?? "null");

            return ppInfo;
        }

        private void OK_Click(object sender, EventArgs e)
        {
            CloseNow = true;
            this.Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (CloseNow)
            {
                base.OnFormClosing(e);
            }
            else
            {
                e.Cancel = true;
            }

        }

        /// <summary>
        /// Tries the file given by PopupInfo.Convert2ImageFile first, then the default banner next
        /// to the assembly, and returns false only when both loads throw.
        /// </summary>
        private bool LoadImage(string imageString)
        {
            try
            {
                BannerImage.Load(PopupInfo.Convert2ImageFile(imageString));
                return true;
            }
            catch (Exception)
            {
                Log.Verbose("Failed to open the banner image file");
            }

            try
            {
                BannerImage.Load(GetFullpath(DefaultBannerFileName));
                return true;
            }
            catch (Exception)
            {
                Log.Verbose("Failed to open the default banner image file");
            }

            return false;
        }


        /// <summary>
        /// Save the popup data to file 
        /// </summary>
        /// <param name="popup"></param>
        /// <returns></returns>
        private static bool SavePopupData(string filename, PopupInfo popup)
        {
            // Errors are not caught here; the constructor's handler logs them.
            XmlSerializer pdfSerializer = new XmlSerializer(typeof(PopupInfo));
            using (TextWriter xmlOutput = new StreamWriter(filename))
            {
                pdfSerializer.Serialize(xmlOutput, popup);
            }

            return true;
        }

        /// <summary>
        /// Get the popup info from a file
        /// </summary>
        /// <returns></returns>
        private static PopupInfo LoadPopupData(string filename)
        {
            PopupInfo popup = null;

            XmlSerializer pdfSerializer = new XmlSerializer(typeof(PopupInfo));
            // DTDs are rejected and no resolver is set for external references; a missing file
            // throws to the caller.
            using (FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (XmlReader xmlReader = XmlReader.Create(fileStream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                // Read the Xml data into our object
                popup = (PopupInfo)pdfSerializer.Deserialize(xmlReader);
            }

            return popup;
        }

        /// <summary>
        /// Names are resolved against the executing assembly's folder, which holds both the cache
        /// file and the default banner.
        /// </summary>
        private string GetFullpath(string filename)
        {
            // Find the s/w location
            string spath = Assembly.GetExecutingAssembly().Location;
            return Path.Combine(Path.GetDirectoryName(spath), filename);
        }
    }
}
