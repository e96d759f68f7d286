/*
 * Stored procedure that writes five popup settings in one SQL batch, each as a separate system
 * property: message text, message file name, image file name, image and enabled flag. After the
 * version and permission checks, the batch is built from five BuildSetSystemProperty statements.
 * Each statement is followed by a SET that adds its @@ROWCOUNT to the Count variable. The Input
 * struct supplies the parameters, Count is read back after execution, and any nonzero total calls
 * SetInstallationLastUpdate.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures
{
    /// <summary>
    /// Sets the popup option for an installation
    /// </summary>
    /// <param name="clientVersion">Client version</param>
    /// <param name="popupMessage">Popup message.</param>
    /// <param name="popupMessageFile">Popup message file name</param>
    /// <param name="popupImageFile">Popup image file.</param>
    /// <param name="popupImage">Popup image.</param>
    /// <param name="popupEnabled">Popup enabled.</param>
    /// <param name="count">1 for Success, 0 for Failure</param>
    public class InstallationPopupUpdate : GatewayStoredProcedure<InstallationPopupUpdate, InstallationPopupUpdate.Input, InstallationPopupUpdate.Output, InstallationPopupUpdate.Variables>
    {
        /// <summary>
        /// Sets the popup option for an installation
        /// </summary>
        /// <param name="clientVersion">Client version</param>
        /// <param name="popupMessage">Popup message.</param>
        /// <param name="popupMessageFile">Popup message file name</param>
        /// <param name="popupImageFile">Popup image file.</param>
        /// <param name="popupImage">Popup image.</param>
        /// <param name="popupEnabled">Popup enabled.</param>
        /// <param name="count">1 for Success, 0 for Failure</param>
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "user")]
        public static void StoredProcedure(String clientVersion, string popupMessage, string popupMessageFile, string popupImageFile, string popupImage, bool popupEnabled, out Int32 count)
        {
            CheckVersion(clientVersion);

            if (!CanModifyInstallationPopup)
            {
                RaiseUnauthorizedException("You have no permission to execute InstallationPopupUpdate stored procedure.");
            }

            // Each SET must come directly after its own write, because any later statement changes
            // @@ROWCOUNT. The result is a sum, not a flag: if all five writes touch one row each,
            // Count is 5, and if only the enabled flag changes a row, it is 1. The message and the
            // image go through the overload that also names Tables.SystemProperty.Hugevalue, while
            // the two file names and the flag use the two-argument form.
            var sql = Build(
                BuildSetSystemProperty(Tables.SystemPropertyItem.PopupMessage, Tables.SystemProperty.Hugevalue, Variables.PopupMessage), "SET", Variables.Count, "= @@ROWCOUNT",
                BuildSetSystemProperty(Tables.SystemPropertyItem.PopupMessageFile, Variables.PopupMessageFile), "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",
                BuildSetSystemProperty(Tables.SystemPropertyItem.PopupImageFile, Variables.PopupImageFile), "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",
                BuildSetSystemProperty(Tables.SystemPropertyItem.PopupImage, Tables.SystemProperty.Hugevalue, Variables.PopupImage), "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT",
                BuildSetSystemProperty(Tables.SystemPropertyItem.PopupEnabled, Variables.PopupEnabled), "SET", Variables.Count, "=", Variables.Count, "+ @@ROWCOUNT"
                );
            using (var command = CreateCommand(sql))
            {
                // The constructor keeps the order of the procedure's parameters after
                // clientVersion, and the InputMapping indices 0 to 4 and the Variables enum follow
                // that same order.
                command.Parameters.AddRange(Parameters(new Input(popupMessage, popupMessageFile, popupImageFile, popupImage, popupEnabled)));
                SqlContext.Pipe.ExecuteAndSend(command);
                // Zero is assigned first because a ref argument must be definitely assigned, and
                // count keeps 0 if GetValue leaves it unchanged.
                count = 0;
                command.GetValue(Variables.Count, ref count);
            }

            // Any total above zero, even a single changed property, refreshes the installation's
            // last-update stamp.
            if (count > 0)
            {
                SetInstallationLastUpdate();
            }
        }

        public struct Input
        {
            [InputMapping(0)]
            public string PopupMessage;

            [InputMapping(1)]
            public string PopupMessageFile;

            [InputMapping(2)]
            public string PopupImageFile;

            [InputMapping(3)]
            public string PopupImage;

            [InputMapping(4)]
            public bool PopupEnabled;

            public Input(string popupMessage, string popupMessageFile, string popupImageFile, string popupImage, bool popEnabled)
            {
                PopupMessage = popupMessage;
                PopupMessageFile = popupMessageFile;
                PopupImageFile = popupImageFile;
                PopupImage = popupImage;
                PopupEnabled = popEnabled;
            }
        }

        public struct Output
        {
            /// <summary>
            /// Index 5 comes right after the five input indices, matching count's place as the last
            /// parameter.
            /// </summary>
            [OutputMapping(5, System.Data.SqlDbType.Int)]
            public int Count;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            PopupMessage,

            [Variable(Direction.Input)]
            PopupMessageFile,

            [Variable(Direction.Input)]
            PopupImageFile,

            [Variable(Direction.Input)]
            PopupImage,

            [Variable(Direction.Input)]
            PopupEnabled,

            /// <summary>
            /// Count is the only output variable; the batch accumulates the five row counts into
            /// it.
            /// </summary>
            [Variable(Direction.Output)]
            Count
        }
    }
}
