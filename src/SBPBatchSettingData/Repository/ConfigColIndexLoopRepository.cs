/*
 * Repository for tb_config_col_index_loop rows. It can also compute the next table_index_seq for a
 * table by reading the existing sequences and adding one to the highest.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 欄位索引迴圈設定
    /// </summary>
    public class ConfigColIndexLoopRepository : Repository<tb_config_col_index_loop, config_col_index_loopViewModel>
    {
        public ConfigColIndexLoopRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 資料表下一個索引序號：schemaname.tablename.三位流水號
        /// </summary>
        public async Task<string> Get_max_table_index_seq(string schemaname, string tablename)
        {
            string prefix = string.Format("{0}.{1}.", schemaname, tablename);
            // The prefix match runs in the database, and the suffix is parsed in memory after
            // ToList. A non-numeric suffix counts as 0, and no matching rows gives 0.
            int last = db.Set<tb_config_col_index_loop>().AsNoTracking()
                .Where(r => r.schemaname == schemaname && r.tablename == tablename && r.table_index_seq.StartsWith(prefix))
                .Select(r => r.table_index_seq).ToList()
                .Select(s => int.TryParse(s.Substring(prefix.Length), out int n) ? n : 0).DefaultIfEmpty(0).Max();
            // With dbo.t1.007 stored, the result is dbo.t1.008; with none, it is dbo.t1.001. Past
            // 999 the format widens to four digits.
            return prefix + (last + 1).ToString("000");
        }
    }
}
