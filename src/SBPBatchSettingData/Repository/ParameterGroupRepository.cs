/*
 * Builds the next parameter group number for a prefix by scanning existing groups that share that
 * prefix. It also sets a success message as a side effect.
 */
using System.Globalization;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 參數群組
    /// </summary>
    public class ParameterGroupRepository : Repository<tb_parameter_group, parameter_groupViewModel>
    {
        public ParameterGroupRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 下一個參數群組編號：前置字 + (同前置字之群組編號尾數最大值 + 1)，尾數至少三位補零
        /// </summary>
        public string Get_max_parameter_group(string parameter_column_group)
        {
            string prefix = parameter_column_group ?? "";
            // Matching names are brought into memory with ToList, and then the text after the
            // prefix is parsed. NumberStyles.None accepts digits only, so a suffix with letters, a
            // sign or spaces counts as 0. No matches also gives 0. For prefix PG with PG001, PG007
            // and PGX the maximum is 7.
            int max = db.Set<tb_parameter_group>().AsNoTracking().Where(g => g.parameter_column_group.StartsWith(prefix))
                .Select(g => g.parameter_column_group).ToList()
                .Select(g => g.Substring(prefix.Length))
                .Select(n => int.TryParse(n, NumberStyles.None, CultureInfo.InvariantCulture, out int i) ? i : 0)
                .DefaultIfEmpty(0).Max();
            Message = "取得參數群組編號成功";
            // The "000" format pads to at least three digits, so a maximum of 7 gives PG008 and
            // 999 gives PG1000. A null group name acts as an empty prefix, which makes every group
            // match.
            return prefix + (max + 1).ToString("000", CultureInfo.InvariantCulture);
        }
    }
}
