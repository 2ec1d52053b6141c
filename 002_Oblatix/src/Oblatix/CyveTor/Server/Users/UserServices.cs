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
        /// Starts a password reset: stores a hash of the reset secret and the start time, and
        /// renames non-Windows users so the old name is out of use. Returns the user with the name
        /// now stored.
        /// </summary>
        public async Task<ServerUser> ForgetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
        {
            var user = ServerUser.Create(cyveTorUser);
            user.PasswordResetHash = CreateCookieHash(this.configuration, user.PasswordResetSecret);
            user.PasswordResetTime = DateTimeOffset.UtcNow;

            string newUserName;

            using var dbConnection = this.dbFactory();
            using (var command = dbConnection.CreateCommand())
            {
                // Windows and Active Directory users keep their username; all others are renamed
                // to '<RESET:' + Id + '>' + Username, e.g. "anna" with Id 7 becomes
                // "<RESET:7>anna". A later login under the old name then finds no row until the
                // reset completes or expires.
                command.SetCommandText(@"
DECLARE @password_reset_hash VARBINARY(512) = @passwordResetHash;
DECLARE @password_reset_time datetimeoffset = @passwordResetTime;

UPDATE
    Users
SET
    PasswordResetHash = @password_reset_hash,
    PasswordResetTime = @password_reset_time,
    @oldUsername = Username,
    Username = CASE
         WHEN UserType IN('Windows', 'Active Directory') THEN Username
         ELSE '<RESET:' + CONVERT(nvarchar(100), Id) + '>' + Username
    END,
    @newUsername = Username
WHERE
    Username = @username;
");
                command.AddParameter("@passwordResetHash", user.PasswordResetHash, System.Data.SqlDbType.VarBinary);
                command.AddParameter("@passwordResetTime", user.PasswordResetTime);
                command.AddParameter("@username", user.Username);

                // T-SQL evaluates the SET list left to right, so @oldUsername reads the name
                // before the rename and @newUsername reads it after. Moving either assignment
                // changes which value it captures.
                var oldUsername = command.AddOutputParameter("@oldUsername", System.Data.SqlDbType.NVarChar, 256);
                var newUsername = command.AddOutputParameter("@newUsername", System.Data.SqlDbType.NVarChar, 256);

                var affected = await command.ExecuteNonQueryAsync(cancellationToken);
                // Zero rows means no user has this exact username. A user already in reset carries
                // the prefix, so asking again under the plain name also lands here.
                if (affected == 0)
                    throw new Exception("User does not exist or password reset is not allowed for this user.");

                newUserName = newUsername.Value.GetString();
                this.logger.LogInformation($"User '{oldUsername.Value.GetString()}' password reset, new username: '{newUserName}'.");
            }

            // The caller mails the reset link from this object, so it must carry the prefixed name
            // the database now holds.
            user.Username = newUserName; // update user for email
            return user;
        }

        /// <summary>
        /// Clears the reset fields only; the username is not changed. This suits users whose name
        /// was never prefixed.
        /// </summary>
        public async Task<ServerUser> ResetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
        {
            using var dbConnection = this.dbFactory();

            ServerUser user;
            using (var command = dbConnection.CreateCommand())
            {
                command.SetCommandText(@"
UPDATE
    u
SET
PasswordResetHash = NULL,
PasswordResetTime = NULL
OUTPUT
   INSERTED.Id,
   INSERTED.Email,
   INSERTED.DisplayName,
   INSERTED.UserType,
   INSERTED.FirstName,
   INSERTED.LastName
FROM
    Users u
WHERE
    Username = @username;
");
                command.AddParameter("@username", cyveTorUser.Username);

                var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
                // ReadAsync's result is not checked; with no matching user, the GetInt32 below
                // fails because no row was read.
                await reader.ReadAsync(cancellationToken);

                user = new ServerUser()
                {
                    Id = reader.GetInt32(0),
                    Username = cyveTorUser.Username,
                    Email = reader.IsDBNull(1) ? null : reader.GetString(1),
                    DisplayName = reader.IsDBNull(2) ? null : reader.GetString(2),
                    UserType = reader.GetString(3),
                    FirstName = reader.IsDBNull(4) ? null : reader.GetString(4),
                    LastName = reader.IsDBNull(5) ? null : reader.GetString(5),
                };
            }

            return user;
        }

        /// <summary>
        /// Completes a reset: the user sets a new username, password and lock secret, and the reset
        /// marker and prefix are cleared in the same statement.
        /// </summary>
        public async Task<ServerUser> ResetPasswordHardAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
        {
            // user enters new credentials
            using var dbConnection = this.dbFactory();

            string newUserName;
            int id;

            using (var command = dbConnection.CreateCommand())
            {
                // The row matches only if it still carries the prefix built from its own Id plus
                // the submitted username and the stored hash equals the hash of the submitted
                // secret. A wrong secret, an expired reset or a second use all find no row.
                command.SetCommandText(@"
DECLARE @password_reset_hash VARBINARY(512) = CONVERT(VARBINARY(512), @hash, 1);

UPDATE
    u
SET
    PasswordResetHash = NULL,
    PasswordResetTime = NULL,
    Username = @username,
    Password = @password,
    LockSecret = @lockSecret
OUTPUT
   INSERTED.Id,
   INSERTED.Email,
   INSERTED.DisplayName,
   INSERTED.UserType,
   INSERTED.FirstName,
   INSERTED.LastName,
   INSERTED.Username
FROM
    Users u
WHERE
    Username = '<RESET:' + CONVERT(nvarchar(100), Id) + '>' + @username
    AND
    PasswordResetHash = @password_reset_hash;
");
                // The hash is sent as text such as "0x1A2B..." and turned back into bytes by
                // CONVERT style 1, which needs the 0x prefix and no dashes.
                command.AddParameter("@hash", "0x" + BitConverter.ToString(cyveTorUser.HashPasswordResetSecret(this.configuration)).Replace("-", ""));
                command.AddParameter("@username", cyveTorUser.Username);
                command.AddParameter("@password", cyveTorUser.Password);
                command.AddParameter("@lockSecret", cyveTorUser.LockSecret);

                var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
                var rows = await reader.ReadAsync(cancellationToken);
                if (!rows)
                    throw new Exception("Invalid reset hash.");

                id = reader.GetInt32(0);

                // Column 6 is INSERTED.Username, the name after the update, so it equals the
                // username just submitted.
                newUserName = reader.GetString(6);
                this.logger.LogInformation($"Remembered username for '{newUserName}', new username: '{cyveTorUser.Username}'.");
            }

            return new ServerUser()
            {
                Id = id,
                Username = newUserName,
                Email = cyveTorUser.Email,
                DisplayName = cyveTorUser.DisplayName,
                UserType = cyveTorUser.UserType,
                FirstName = cyveTorUser.FirstName,
                LastName = cyveTorUser.LastName,
            };
        }

        public async Task ChangeUserEmailAsync(int userId, string? email, CancellationToken cancellationToken)
        {
            using var dbConnection = this.dbFactory();
            using var command = dbConnection.CreateCommand();
            command.SetCommandText(@"
DECLARE @email NVARCHAR(256) = CAST(@argEmail AS NVARCHAR(256));

UPDATE
   Users
SET
   Email = @email
WHERE
   Id = @userId
       
");

            command.AddParameter("@userId", userId);
            command.AddParameter("@argEmail", email);

            var affected = await command.ExecuteNonQueryAsync(cancellationToken);
            // Ids are unique, so any count other than one means the user is missing.
            if (affected != 1)
                throw new Exception("User not found.");
        }

        /// <summary>
        /// Meant to run repeatedly; each run only touches rows whose reset is past the window, so
        /// repeating it changes nothing.
        /// </summary>
        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            using var dbConnection = this.dbFactory();
            using (var command = dbConnection.CreateCommand())
            {
                command.SetCommandText(@"
DECLARE @validUntilUtc DATETIME = DATEADD(HOUR, -24, SYSUTCDATETIME());

UPDATE
    Users
SET
    PasswordResetHash = NULL,
    PasswordResetTime = NULL,
    Username = RIGHT(Username, LEN(Username) - CHARINDEX('>',Username))
WHERE
     PasswordResetTime IS NOT NULL
     AND
     PasswordResetTime < @validUntilUtc;
");
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
        {
            using var dbConnection = this.dbFactory();

            using (var command = dbConnection.CreateCommand())
            {
                command.SetCommandText(@"
DECLARE @lastError NVARCHAR(512) = CAST(@idUserMailError AS NVARCHAR(512));

UPDATE
   Users
SET
   LastMailError = @lastError
WHERE
   Id = @userId
;
");
                command.AddParameter("@userId", userId);
                command.AddParameter("@idUserMailError", mailError);

                var affected = await command.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
        {
            using var dbConnection = this.dbFactory();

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

                // Only Windows users keep their name, position, e-mail, cost rate and picture; for
                // other types these columns are set to null.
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
                command.AddParameter("@token", user.SyncSecret);
                command.AddParameter("@userId", user.Id);

                await command.ExecuteNonQueryAsync();
            }

            // Add throws if the Id is already present in WindowsUsers.
            WindowsUsers.Add(user.Id, user.Username);
        }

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

        private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
        {
            using var dbConnection = this.dbFactory();
            using var command = dbConnection.CreateCommand();
            // Removes only the user's links to custom work-time settings that the same user owns;
            // links to settings owned by others stay.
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

        public IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null)
            => new CyveTorUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);

        public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
        {
            using var dbConnection = this.dbFactory();
            using (var command = dbConnection.CreateCommand())
            {
                // Deactivation is a soft delete: the row stays and both names get a '<DELETED:Id>'
                // prefix, which frees the original username for a new account. In T-SQL,
                // concatenating a null DisplayName gives null.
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
                // Ids are unique, so a count other than one means the user was not found.
                if (rows != 1)
                    throw new Exception();
            }

            // Returns a copy with the names as passed in, not the prefixed values now stored.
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
        /// Returns true when there is still room for another client login. A LicensedClients value
        /// of zero, negative or missing turns the check off.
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
                // The script always selects one value, so null here means it stopped before
                // reaching a SELECT.
                if (allowed is null || allowed is DBNull)
                    throw new Exception("Invalid Settings table.");

                return (bool)allowed;
            }
        }

        /// <summary>
        /// Builds, for each user, the set of operations the current user may perform on them.
        /// Duplicate user Ids in the input keep the last set computed.
        /// </summary>
        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
        {
            var allowed = new Dictionary<int, IReadOnlySet<ServerUserOperation>>();
            foreach (var user in users)
            {
                var serverUserOperations = Enum.GetValues<ServerUserOperation>().Where(operation => AllowedForUser(user, currentUserId, operation));
                allowed[user.Id] = new HashSet<ServerUserOperation>(serverUserOperations);
            }
            return allowed;
        }

        public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
        {
            var allowed = AllowedForUser(user, currentUserId, serverUserOperation);
            return allowed;
        }
    }
}
