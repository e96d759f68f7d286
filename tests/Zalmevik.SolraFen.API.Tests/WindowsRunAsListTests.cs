using Xunit;
using Zalmevik.SolraFen.API.Azman;
using Zalmevik.SolraFen.API.Dz;

namespace Zalmevik.SolraFen.API.Tests
{
    public class WindowsRunAsListTests
    {
        [Fact]
        public void AStoredGroupListLoadsAsRunAsGroup()
        {
            // 100663296 is the operation id of Windows desktop rights.
            Operation operation = Operation.Create(null, "desktop-Admins", 100663296);
            // Two SIDs joined by ';' must load as two RunAs entries.
            operation.ApplicationData["group"] = "S-1-5-32-544;S-1-5-32-545";

            WindowsDesktop desktop = WindowsDesktop.Create(operation);

            // A "group" value in the operation's data is what makes the type Group.
            Assert.Equal(WindowsRunAsType.Group, desktop.RunAsType);
            Assert.Equal(2, desktop.RunAsList.Count);
        }
    }
}
