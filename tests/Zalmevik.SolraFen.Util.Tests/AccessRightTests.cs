using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;
using Zalmevik.SolraFen.Interface;
using Zalmevik.SolraFen.Util.AD;
using Zalmevik.SolraFen.Util.AD.Delegation;

namespace Zalmevik.SolraFen.Util.Tests
{
    public class AccessRightTests
    {
        /// <summary>
        /// The combined rights report schema GUIDs, so the expected values are looked up the same
        /// way.
        /// </summary>
        static readonly Guid CN = PropertyName.SchemaIdGuid("cn");
        static readonly Guid USER = ClassName.SchemaIdGuid(ClassName.USER);

        // A query over several rights merges them into one AccessRight (AccessRight.And).
        static AccessRight Combine(params AccessRight[] rights)
        {
            return AccessQuery.Get(rights).Right;
        }

        [Fact]
        public void CombiningMergesEntriesOfOneObjectType()
        {
            // Same scope: the rights are OR'ed into one entry.
            AccessRight sameScope = Combine(AccessRight.ReadProperty("cn", ClassName.USER, QueryScope.Base),
                                            AccessRight.WriteProperty("cn", ClassName.USER, QueryScope.Base));
            // Each array holds one item per entry, so one item here means the two rights merged.
            Assert.Equal(new[] { ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.WriteProperty }, sameScope.Rights);
            Assert.Equal(new[] { CN }, sameScope.ObjectTypes);
            Assert.Equal(new[] { USER }, sameScope.InheritedObjectTypes);

            // Same right: the scopes are OR'ed.
            AccessRight sameRight = Combine(AccessRight.ReadProperty("cn", ClassName.USER, QueryScope.Base),
                                            AccessRight.ReadProperty("cn", ClassName.USER, QueryScope.OneLevel));
            Assert.Equal(new[] { QueryScope.Base | QueryScope.OneLevel }, sameRight.Scopes);

            // Neither: a new entry; a later right finds the entry it shares a scope with, past the first.
            AccessRight three = Combine(AccessRight.ReadProperty("cn", ClassName.USER, QueryScope.Subtree),
                                        AccessRight.WriteProperty("cn", ClassName.USER, QueryScope.Base),
                                        AccessRight.DoCustomActionOnProperty(ActiveDirectoryRights.Self, "cn", ClassName.USER, QueryScope.Base));
            // Worked: Read@Subtree opens entry 1, and Write@Base differs in both right and scope,
            // so it opens entry 2. Self@Base shares Base with entry 2 and joins it: [Read,
            // Write|Self].
            Assert.Equal(new[] { ActiveDirectoryRights.ReadProperty, ActiveDirectoryRights.WriteProperty | ActiveDirectoryRights.Self }, three.Rights);
            Assert.Equal(new[] { QueryScope.Subtree, QueryScope.Base }, three.Scopes);

            // Another object type stays apart.
            Assert.Equal(2, Combine(AccessRight.ReadProperty("cn", ClassName.USER, QueryScope.Base),
                                    AccessRight.ReadProperty("description", ClassName.USER, QueryScope.Base)).Rights.Length);
        }

        [Fact]
        public void EqualityIgnoresTheOrderOfEntries()
        {
            AccessRight a = AccessRight.ReadProperty("cn", ClassName.USER, QueryScope.Base);
            AccessRight b = AccessRight.ExtendedRightOn(ExtendedRight.RESET_PASSWORD, QueryScope.All);
            // Equal results must also hash alike, or hashed collections would treat them as
            // different keys.
            Assert.Equal(Combine(a, b), Combine(b, a));
            Assert.Equal(Combine(a, b).GetHashCode(), Combine(b, a).GetHashCode());
            Assert.NotEqual(Combine(a, b), Combine(a, AccessRight.ExtendedRightOn(ExtendedRight.SEND_AS, QueryScope.All)));
            // A combined right differs from one of its own parts.
            Assert.NotEqual(Combine(a, b), a);
        }

        /// <summary>
        /// Commit does nothing; the test only reads the permissions back through FromTask.
        /// </summary>
        class TestTask : TaskBase
        {
            /// <summary>
            /// The list is set before the AddPermission calls below use it.
            /// </summary>
            public TestTask() { m_permissionList = new List<IPermission>(); }
            public override void Commit(ArrayList userSids) { }
        }

        [Fact]
        public void PermissionsMapToDirectoryRights()
        {
            // Generic bits carry over as generic rights; the others map bit by bit.
            var permission = new TaskBase.Permission(null, AccessMask.Generic_Read | AccessMask.Property_Write | AccessMask.Right_All,
                                                     AccessMode.Allow, InheritFlags.None, CN, USER);
            // Worked: Generic_Read becomes GenericRead, Property_Write becomes WriteProperty and
            // Right_All becomes ExtendedRight, all in one entry; the scope passed in is kept.
            AccessRight right = AccessRightTransform.FromPermission(permission, QueryScope.All);
            Assert.Equal(new[] { ActiveDirectoryRights.GenericRead | ActiveDirectoryRights.WriteProperty | ActiveDirectoryRights.ExtendedRight }, right.Rights);
            Assert.Equal(new[] { CN }, right.ObjectTypes);
            Assert.Equal(new[] { USER }, right.InheritedObjectTypes);
            Assert.Equal(new[] { QueryScope.All }, right.Scopes);

            // A task's permissions are combined, each with no scope.
            TestTask task = new TestTask();
            task.AddPermission(new TaskBase.Permission(null, AccessMask.Property_Read, AccessMode.Allow, InheritFlags.None, CN));
            task.AddPermission(new TaskBase.Permission(null, AccessMask.Property_Write, AccessMode.Allow, InheritFlags.None, CN));
            // Both permissions target cn, so they merge into a single entry.
            AccessRight taskRight = AccessRightTransform.FromTask(task);
            Assert.Equal(new[] { ActiveDirectoryRights.ReadProperty | ActiveDirectoryRights.WriteProperty }, taskRight.Rights);
            Assert.Equal(new[] { QueryScope.None }, taskRight.Scopes);
        }

        [Fact]
        public void MappingErrorsKeepTheirValueAcrossSerialization()
        {
            // Both exceptions go into one stream and are read back in the same order; each message
            // must still carry the value after the round trip.
            var formatter = new BinaryFormatter();
            var stream = new MemoryStream();
            formatter.Serialize(stream, new AccessRightTransform.AccessModeNotMatchException((AccessMode)2));
            formatter.Serialize(stream, new AccessRightTransform.AccessMaskNotMatchException(AccessMask.Standard_Dac));
            stream.Position = 0;
            var mode = (AccessRightTransform.AccessModeNotMatchException)formatter.Deserialize(stream);
            var mask = (AccessRightTransform.AccessMaskNotMatchException)formatter.Deserialize(stream);
            // 2 has no AccessMode name, so the message prints the number.
            Assert.Equal("Unrecognized AccessMode: 2(Hex: 2)", mode.Message);
            Assert.Equal("Unrecognized AccessRight: Standard_Dac(Hex: 262144)", mask.Message);
        }
    }
}
