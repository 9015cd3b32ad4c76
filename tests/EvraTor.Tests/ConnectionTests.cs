/*
 * Checks that SqlConnectionFactory.Create strips the authentication keyword and user from an
 * interactive Entra ID connection string and supplies an access-token callback instead. A SQL
 * login keeps its user and gets no callback.
 */
using Microsoft.Data.SqlClient;
using Xunit;

namespace EvraTor.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void Interactive_Entra_sign_in_is_handed_to_SSMS_and_other_sign_ins_are_left_alone()
        {
            var entra = SqlConnectionFactory.Create("Data Source=srv;Authentication=Active Directory Interactive;User ID=ann@x.org");
            var sql = SqlConnectionFactory.Create("Data Source=srv;User ID=sa;Password=p");

            var builder = new SqlConnectionStringBuilder(entra.ConnectionString);
            Assert.Equal((SqlAuthenticationMethod.NotSpecified, ""), (builder.Authentication, builder.UserID));
            Assert.NotNull(entra.AccessTokenCallback);
            Assert.Null(sql.AccessTokenCallback);
            Assert.Equal("sa", new SqlConnectionStringBuilder(sql.ConnectionString).UserID);
        }
    }
}
