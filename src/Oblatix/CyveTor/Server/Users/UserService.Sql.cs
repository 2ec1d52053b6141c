/*
 * Provides the SQL-backed part of the user service: writing a user's profile columns, deleting
 * rows tied to a user, soft-deleting a user, checking the active client count against the licensed
 * limit, and computing permitted user operations. Each method that touches the database gets a
 * fresh connection from dbFactory and runs one parameterized command on it. Permission checks go
 * through AllowedForUser and do not query the database here.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net.Mail;
using System.Net.Mime;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Resources.V3;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Users
{
    public partial class UserService
    {
        /// <summary>
        /// Overwrites the user's profile row. FirstName, LastName, Position, Email, cost rate and
        /// picture come from the user only when UserType is "Windows"; for any other type those six
        /// columns are set to NULL. The lock secret, group flag and token are written in both
        /// cases. After the update, the id and username are recorded in WindowsUsers.
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
        {
            using var dbConnection = this.dbFactory();

            // Supplies the cost-rate and picture parameters, which are created by this helper
            // rather than by AddParameter.
            var args = new V3WorkspaceDeviceResource.GenerateDatabaseCommandArgs();

            using (var command = dbConnection.CreateCommand())
            {
                command.SetCommandText(@"
UPDATE
    Users
SET
    FirstName = @firstName,
    LastName = @lastName,
    Position = @position,
    Email = @email,
    CostRate = @costRate,
    LockSecret = @lockSecret,
    Picture = @picture,
    IsGroup = @isGroup,
    Token = @token
WHERE
    Id = @userId;
");

                // This is an exact, case-sensitive string comparison, so "windows" takes the NULL
                // branch.
                if(user.UserType == "Windows")
                {
                    command.AddParameter("@firstName", user.FirstName);
                    command.AddParameter("@lastName", user.LastName);
                    command.AddParameter("@position", user.Position);
                    command.AddParameter("@email", user.Email);
                    command.Parameters.Add(args.CreateCostRateParameter(user.CostRate));
                    command.Parameters.Add(args.CreatePictureParameter(user.Picture));
                }
                else
                {
                    command.AddParameter("@firstName", null);
                    command.AddParameter("@lastName", null);
                    command.AddParameter("@position", null);
                    command.AddParameter("@email", null);
                    command.Parameters.Add(args.CreateCostRateParameter(null));
                    command.Parameters.Add(args.CreatePictureParameter(null));
                }
                
                command.AddParameter("@lockSecret", user.LockSecret);
                command.AddParameter("@isGroup", user.IsGroup);
                command.AddParameter("@token", user.Token);
                command.AddParameter("@userId", user.Id);

                await command.ExecuteNonQueryAsync();
            }

            // This runs only after the UPDATE has completed without throwing.
            WindowsUsers.Add(user.Id, user.Username);
        }

        /// <summary>
        /// Deletes only the user's rows in UsersSettings. A user with no rows there is not an
        /// error.
        /// </summary>
        private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
        {
            using var dbConnection = this.dbFactory();
            using var command = dbConnection.CreateCommand();
            command.SetCommandText(@"
DELETE FROM
    UsersSettings
WHERE
    UserId = @userId;
");
            command.AddParameter("@userId", user.Id);

            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Removes the user's links in UserCustomWorkTimeSettings only where the linked
        /// CustomWorkTimeSettings row is owned by that same user. Links from this user to settings
        /// owned by someone else are kept.
        /// </summary>
        private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
        {
            using var dbConnection = this.dbFactory();
            using var command = dbConnection.CreateCommand();
            command.SetCommandText(@"
DELETE
    UserCustomWorkTimeSettings
FROM
    UserCustomWorkTimeSettings s
        INNER JOIN CustomWorkTimeSettings c
            ON c.Id = s.CustomWorkTimeSettingsId
        INNER JOIN Users u
            ON u.Id = s.UserId
WHERE
    c.UserId = u.Id
    AND
    u.Id = @userId;
");

            command.AddParameter("@userId", userId);

            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Deletes every UserRestrictions row for the given user id.
        /// </summary>
        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            using var dbConnection = this.dbFactory();
            using var command = dbConnection.CreateCommand();
            command.SetCommandText(@"
DELETE FROM
    UserRestrictions
WHERE
    UserId = @userId;
");
            command.AddParameter("@userId", userId);

            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Builds an in-memory CyveTorUser from the given values without touching the database.
        /// </summary>
        public IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null)
            => new CyveTorUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);

        /// <summary>
        /// Soft-deletes the user by setting Deleted and prefixing Username and DisplayName with a
        /// marker that contains the id. For example, id 42 with username "anna" is stored as
        /// "&lt;DELETED:42&gt;anna".
        /// </summary>
        public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
        {
            using var dbConnection = this.dbFactory();
            using (var command = dbConnection.CreateCommand())
            {
                command.SetCommandText(@"
UPDATE
    Users
SET
    Deleted = 1,
    Username = '<DELETED:' + CONVERT(nvarchar(100), Id) + '>' + Username,
    DisplayName = '<DELETED:' + CONVERT(nvarchar(100), Id) + '>' + DisplayName
WHERE
    Id = @userId;

");

                command.AddParameter("@userId", serverUser.Id);

                var rows = await command.ExecuteNonQueryAsync(cancellationToken);
                // Any row count other than one, such as for an unknown id, throws.
                if (rows != 1)
                    throw new Exception();
            }

            // The returned copy keeps the original, unprefixed names and carries only the listed
            // properties; every other property keeps its default.
            return new ServerUser()
            {
                Id = serverUser.Id,
                Username = serverUser.Username,
                DisplayName = serverUser.DisplayName,
                Email = serverUser.Email,
                UserType = serverUser.UserType,
                FirstName = serverUser.FirstName,
                LastName = serverUser.LastName,
            };
        }

        /// <summary>
        /// Returns true when no positive LicensedClients setting exists. Otherwise it returns true
        /// only when the counted clients are strictly fewer than that limit: with a limit of 5, a
        /// count of 4 gives true and a count of 5 gives false.
        /// </summary>
        public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
        {
            // check currently logged-in users
            using var dbConnection = this.dbFactory();
            using (var command = dbConnection.CreateCommand())
            {
                command.SetCommandText(@"

DECLARE @licensedClients INT = CONVERT(INT, COALESCE((SELECT TOP 1 s.Value FROM Settings s WHERE s.Name = 'LicensedClients'), 0))

IF @licensedClients <= 0
BEGIN
    SELECT CONVERT(BIT, 1) -- no check
    RETURN;
END


DECLARE @loginLockOut INT = CONVERT(INT, COALESCE((SELECT TOP 1 s.Value FROM Settings s WHERE s.Name = 'LoginLockOut'), 15)) -- minutes since login time
DECLARE @loginValidUntilUtc DATETIME = DATEADD(MINUTE, -@loginLockOut, SYSUTCDATETIME())

SELECT CONVERT(BIT, CASE WHEN @licensedClients > (
SELECT 
    COUNT(u.Id)
FROM
    ClientApps ca
    INNER JOIN
    Users u
    ON
    u.Id = ca.UserId
WHERE
                 ca.Active = 1
                 AND
                 (
                       ca.IpAddress = '127.0.0.1'
                       OR
                       ca.LoginTimeUtc >= @loginValidUntilUtc
                 )
                 AND
                 u.Username <> 'LocalWindowsUser'
        ) THEN 1 ELSE 0 END)");

                var allowed = await command.ExecuteScalarAsync(cancellationToken);
                // The query always selects a BIT, so a null or DBNull result is reported as a bad
                // Settings table.
                if (allowed is null || allowed is DBNull)
                    throw new Exception("Invalid Settings table.");

                return (bool)allowed;
            }
        }

        /// <summary>
        /// For each user, tests every ServerUserOperation value with AllowedForUser and stores the
        /// permitted ones. If the input repeats a user id, the later entry overwrites the earlier
        /// one. The method contains no await and finishes synchronously.
        /// </summary>
        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
        {
            var allowed = new Dictionary<int, IReadOnlySet<ServerUserOperation>>();
            foreach (var user in users)
            {
                var serverUserOperations = Enum.GetValues<ServerUserOperation>().Where(operation => AllowedForUser(user, currentUserId, operation));
                // The Where filter is lazy; building the HashSet is what runs AllowedForUser for
                // each operation.
                allowed[user.Id] = new HashSet<ServerUserOperation>(serverUserOperations);
            }
            return allowed;
        }

        /// <summary>
        /// Checks a single operation with the same rule that GetAllowedOperationsAsync applies to
        /// every operation.
        /// </summary>
        public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
        {
            return AllowedForUser(user, currentUserId, serverUserOperation);
        }
    }
}
