using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;
using Zalmevik.SolraFen.Interface;
using Zalmevik.SolraFen.Util.AD.Delegation;

namespace Zalmevik.SolraFen.API.Tests
{
    public class DelegationExceptionSerializationTests
    {
        [Fact]
        public void ADeserializedDelegationExceptionKeepsItsSidAndPermission()
        {
            Guid objectType = Guid.NewGuid();
            // A permission on no directory object: target, mask, mode, inherit flags, object type.
            var permission = (IPermission)Activator.CreateInstance(typeof(TaskBase.Permission),
                null, AccessMask.Property_Read, AccessMode.Deny, InheritFlags.ContainerInherit, objectType);
            // The round trip checks that deserialization restores every field the permission gave
            // the exception.
            var formatter = new BinaryFormatter();
            var stream = new MemoryStream();
            formatter.Serialize(stream, new DelegationException(permission, "S-1-5-32-544", "denied"));
            stream.Position = 0;

            var copy = (DelegationException)formatter.Deserialize(stream);

            Assert.Equal("S-1-5-32-544", copy.Sid);
            Assert.Equal(AccessMask.Property_Read, copy.AccessMask);
            Assert.Equal(AccessMode.Deny, copy.AccessMode);
            Assert.Equal(InheritFlags.ContainerInherit, copy.InheritFlag);
            Assert.Equal(objectType, copy.ObjectTypeGuid);
            // ToString must include the trustee SID as well.
            Assert.Contains("Trustee Sid: S-1-5-32-544", copy.ToString());
        }
    }
}
