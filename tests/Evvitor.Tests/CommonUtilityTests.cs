using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Xunit;

namespace Evvitor.Tests
{
    public class CommonUtilityTests
    {
        // The pool services parse a connection string, change a part and build it again.
        [Fact]
        public void ConnectionString_ParsedChangedAndRebuilt_KeepsEveryPart()
        {
            var parts = CommonUtility.ParseConnectionString("Server=127.0.0.1;Database=Repo;Password='a;b=c';common.tenant=Default");
            parts["Database"] = parts["database"] + "_42";

            var rebuilt = CommonUtility.ParseConnectionString(CommonUtility.BuildConnectionString(parts));

            Assert.Equal("127.0.0.1", rebuilt["server"]);
            Assert.Equal("Repo_42", rebuilt["Database"]);
            Assert.Equal("a;b=c", rebuilt["password"]);
            Assert.Equal("Default", rebuilt["common.tenant"]);
        }

        // The system connection string goes to the database server: the storage's own
        // "common." settings must not reach it.
        [Fact]
        public void SystemConnectionString_LeavesOutTheCommonParts()
        {
            var parts = CommonUtility.ParseConnectionString("Server=db;Database=Repo;Common.Tenant=Default;common.impersonation.username=u");

            var system = CommonUtility.ParseConnectionString(CommonUtility.BuildSystemConnectionString(parts));

            Assert.Equal(new[] { "server", "database" }, system.Keys);
        }

        // Stored passwords are "{hashed:<PBKDF2>}" with the user's key as salt; the hash must be
        // the same on every call and differ for another salt.
        [Fact]
        public void PBKDF2Hash_IsStableAndDependsOnTheSalt()
        {
            var salt = System.Text.Encoding.UTF8.GetBytes("u1");

            Assert.Equal(CommonUtility.GetPBKDF2Hash("secret", salt), CommonUtility.GetPBKDF2Hash("secret", salt));
            Assert.NotEqual(CommonUtility.GetPBKDF2Hash("secret", salt), CommonUtility.GetPBKDF2Hash("secret", new byte[] { 1 }));
        }
    }
}
