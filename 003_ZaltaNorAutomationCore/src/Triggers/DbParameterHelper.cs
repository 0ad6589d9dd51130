using System.Data.Common;

namespace ZaltaNor.Automation.Core.Triggers;

/// <summary>Adds named values to a provider-neutral command.</summary>
internal static class DbParameterHelper
{
    /// <summary>Adds <paramref name="value"/> as <paramref name="name"/>; null goes in as <see cref="DBNull"/>.</summary>
    public static void Add(DbCommand command, string name, object? value)
    {
        DbParameter parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value ?? DBNull.Value;
        command.Parameters.Add(parameter);
    }
}
