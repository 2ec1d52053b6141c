using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Oblatix.CyveTor.Server.Resources.V3
{
	public class V3WorkspaceDeviceResource
	{
		/// <summary>
		/// The user columns' parameters that need their own type: the cost rate and the picture.
		/// </summary>
		public class GenerateDatabaseCommandArgs
		{
			[NotNull]
			public DbParameter CreateCostRateParameter(decimal? costRate)
			{
				return new SqliteParameter("@costRate", SqliteType.Real) { Value = (object)costRate ?? DBNull.Value };
			}

			[NotNull]
			public DbParameter CreatePictureParameter([CanBeNull] byte[] picture)
			{
				return new SqliteParameter("@picture", SqliteType.Blob) { Value = (object)picture ?? DBNull.Value };
			}
		}
	}
}
