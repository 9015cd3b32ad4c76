using Microsoft.Data.SqlClient;

namespace EvraTor
{
    /// <summary>
    /// Opens every connection the package makes, so a connection string that asks for Microsoft
    /// Entra interactive sign-in reuses the sign-in SSMS already holds instead of prompting again.
    /// </summary>
    internal static class SqlConnectionFactory
    {
        public static SqlConnection Create(string connectionString)
        {
            var builder = new SqlConnectionStringBuilder(connectionString);
            if (builder.Authentication != SqlAuthenticationMethod.ActiveDirectoryInteractive)
            {
                return new SqlConnection(connectionString);
            }

            // SqlClient refuses a token callback beside an Authentication or User ID keyword, so
            // both move into the callback.
            var userId = builder.UserID;
            builder.Authentication = SqlAuthenticationMethod.NotSpecified;
            builder.Remove("User ID");
            return new SqlConnection(builder.ConnectionString)
            {
                AccessTokenCallback = (parameters, cancellationToken) =>
                    SsmsEntraProvider.AcquireTokenAsync(parameters, userId, cancellationToken)
            };
        }
    }
}
