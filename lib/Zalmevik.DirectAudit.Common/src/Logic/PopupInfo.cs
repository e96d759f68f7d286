using System;
using System.IO;

namespace Zalmevik.DirectAudit.Common.Logic
{
    /// <summary>
    /// The "you are audited" notification of an installation; cached beside the notification
    /// program as XML.
    /// </summary>
    public class PopupInfo
    {
        public bool PopupEnabled { get; set; }

        public string PopupMessage { get; set; }

        public string PopupMessageFile { get; set; }

        /// <summary>
        /// The banner image, base64 encoded.
        /// </summary>
        public string PopupImage { get; set; }

        public string PopupImageFile { get; set; }

        /// <summary>
        /// Writes a base64 image to a temporary file and gives its path; throws when there is no
        /// image or it is not base64.
        /// </summary>
        public static string Convert2ImageFile(string imageString)
        {
            if (string.IsNullOrEmpty(imageString))
            {
                throw new ArgumentException("No image");
            }
            string file = Path.Combine(Path.GetTempPath(), "popupimage-" + Guid.NewGuid().ToString("N") + ".img");
            File.WriteAllBytes(file, Convert.FromBase64String(imageString));
            return file;
        }
    }
}
