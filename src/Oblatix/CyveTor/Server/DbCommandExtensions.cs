/*
 * DbCommand helpers: set the command text, or create, name, fill and attach a parameter in one
 * call and return it for further settings.
 */
using System.Data.Common;

namespace Oblatix.CyveTor.Server
{
	public static class DbCommandExtensions
	{
		public static void SetCommandText([NotNull] this DbCommand command, [NotNull] string commandText)
		{
			command.CommandText = commandText;
		}

		/// <summary>
		/// Adds a parameter; null goes as DBNull.
		/// </summary>
		public static DbParameter AddParameter([NotNull] this DbCommand command, [NotNull] string name, [CanBeNull] object value)
		{
			var parameter = command.CreateParameter();
			parameter.ParameterName = name;
			parameter.Value = value ?? DBNull.Value;
			command.Parameters.Add(parameter);
			return parameter;
		}
	}
}
