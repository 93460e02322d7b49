/*
 * Enumerates two select set provider choices: Sqlite and Sqlserver.
 */
namespace quanelin.Core3.Web.bralevia.Extension.Selectset
{
    public enum SelectsetProvider { Sqlite, Sqlserver }
}
