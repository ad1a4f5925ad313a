/*
 * Contract for conditions that add the tables they use to a given list.
 */
namespace Korzh.EasyQuery.Db {
    public interface IDbCondition
    {
        void GetUsedTables(TableList usedTables);
    }

}
