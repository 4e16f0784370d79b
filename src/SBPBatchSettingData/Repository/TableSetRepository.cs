/*
 * Computes the next free numbers for table execution settings by reading the current maximum from
 * tb_table_set without tracking rows. Get_max_exec_table_seq searches a number range when either
 * bound is given and otherwise the execution group, while Get_max_exec_seq always searches one
 * group. Neither method writes anything.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 資料表執行設定與其取號
    /// </summary>
    public class TableSetRepository : Repository<tb_table_set, table_setViewModel>
    {
        public TableSetRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 下一個資料表執行序號：有區間時取區間內最大序號加一(無資料為區間起點)，無區間時取執行群組內最大序號加一
        /// </summary>
        public async Task<long> Get_max_exec_table_seq(string exec_group, int? min_exec_table_seq, int? max_exec_table_seq)
        {
            IQueryable<tb_table_set> rows = db.Set<tb_table_set>().AsNoTracking();
            if (min_exec_table_seq.HasValue || max_exec_table_seq.HasValue)
            {
                // A missing bound stays open: min becomes 1 and max becomes long.MaxValue, so
                // giving only max 500 searches 1 to 500.
                long min = min_exec_table_seq ?? 1, max = max_exec_table_seq ?? long.MaxValue;
                rows = rows.Where(r => r.exec_table_seq >= min && r.exec_table_seq <= max);
            }
            else if (!string.IsNullOrEmpty(exec_group))
            {
                // Reached only when no range is given; an empty group keeps the whole table in
                // scope.
                rows = rows.Where(r => r.exec_group == exec_group);
            }
            // The long? cast makes Max return null when no rows match, instead of throwing.
            long? last = rows.Max(r => (long?)r.exec_table_seq);
            // With range 100 to 199 and rows up to 150 this gives 151; with no rows in that range
            // it gives 100; with no range and no rows it gives 1.
            long next = last.HasValue ? last.Value + 1 : (min_exec_table_seq ?? 1);
            // The number past the limit is still returned with the error set, e.g. range 100 to
            // 199 already holding 199 yields 200.
            if (max_exec_table_seq.HasValue && next > max_exec_table_seq.Value)
            {
                DidError = true;
                ErrorMessage = string.Format("序號已超過上限{0}", max_exec_table_seq);
            }
            return next;
        }

        /// <summary>
        /// 執行群組內下一個執行順序：最大順序加一，無資料為 1
        /// </summary>
        public async Task<long> Get_max_exec_seq(string exec_group)
        {
            // Exact group match only, with no range and no error flag, unlike
            // Get_max_exec_table_seq.
            int? last = db.Set<tb_table_set>().AsNoTracking().Where(r => r.exec_group == exec_group).Max(r => r.exec_seq);
            return (last ?? 0) + 1;
        }
    }
}
