using System;
using Xunit;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.Util.Tests
{
    public class SearchFilterTests
    {
        [Fact]
        public void BuildsNestedFiltersWithEscapedValues()
        {
            ISearchFilter filter = SearchFilter.And(
                SearchFilter.EqualityMatch("objectClass", "user"),
                SearchFilter.Or(SearchFilter.StartsWith("cn", "a*b"), SearchFilter.Not(SearchFilter.Present("mail"))),
                SearchFilter.BitwiseAnd("userAccountControl", "2"));
            // The '*' in the value is escaped as \2A, and StartsWith appends an unescaped '*'.
            // BitwiseAnd uses the bitwise-AND matching rule.
            Assert.Equal(@"(&(objectClass=user)(|(cn=a\2Ab*)(!(mail=*)))(userAccountControl:1.2.840.113556.1.4.803:=2))", filter.GetFilter());

            // Besides ( ) \ and NUL, this encoder also hex-escapes the space and '/'.
            Assert.Equal(@"(cn=a\28b\29\20c\2Fd\5C\00)", SearchFilter.EqualityMatch("cn", "a(b) c/d\\\0").GetFilter());
            // A value made only of spaces keeps both, escaped.
            Assert.Equal(@"\20\20", SearchFilter.EncodeFilterValue("  "));
            // Binary values are written byte by byte as upper-case hex.
            Assert.Equal(@"(objectGUID=\01\02\FF)", SearchFilter.EqualityMatch("objectGUID", new byte[] { 1, 2, 255 }).GetFilter());
            // An And with no terms gives null, not "(&)".
            Assert.Null(SearchFilter.And().GetFilter());
        }

        [Fact]
        public void SchemaFilterMatchesParenthesesAndAsterisksLiterally()
        {
            // This encoder writes lower-case hex and leaves spaces as they are, unlike the one in
            // Util.AD.
            Assert.Equal(@"(cn=Sales \28EMEA\29 \2a)", Util.DirectoryServices.SearchFilter.EqualityMatch(
                Util.DirectoryServices.SchemaAttribute.AttributeType.CommonName, "Sales (EMEA) *").ToString());
        }

        [Fact]
        public void SchemaTablesResolveNamesToSchemaGuids()
        {
            Assert.Equal(new Guid("bf967aba-0de6-11d0-a285-00aa003049e2"), ClassName.SchemaIdGuid(ClassName.USER));
            Assert.Equal(Guid.Empty, ClassName.SchemaIdGuid(ClassName.FOREIGN_SECURITY_PRINCIPAL));
            Assert.Equal(new Guid("bf96793f-0de6-11d0-a285-00aa003049e2"), PropertyName.SchemaIdGuid("cn"));
            // An unknown name gives Guid.Empty rather than throwing.
            Assert.Equal(Guid.Empty, PropertyName.SchemaIdGuid("noSuchAttribute"));
            Assert.Equal(new Guid("00299570-246d-11d0-a768-00aa006e0529"), ExtendedRight.RightGuid(ExtendedRight.RESET_PASSWORD));

            PropertySet general = PropertySet.Get(new Guid("59ba2f42-79a2-11d0-9020-00c04fc2d3cf"));
            // Lookup by GUID and lookup by type return the same instance.
            Assert.Same(PropertySet.Get(PropertySet.PropertySetType.GeneralInformation), general);
            Assert.True(general.Contains("displayName"));
            // An unknown GUID gives null.
            Assert.Null(PropertySet.Get(Guid.NewGuid()));
        }
    }
}
