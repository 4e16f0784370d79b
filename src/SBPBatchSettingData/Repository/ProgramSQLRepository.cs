/*
 * Handles tb_program_sql rows, a program's SQL statements, as program_sqlViewModel through the
 * base repository's default same-name projection. All query and write behavior is inherited
 * unchanged.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 程式之 SQL 敘述
    /// </summary>
    public class ProgramSQLRepository : Repository<tb_program_sql, program_sqlViewModel>
    {
        public ProgramSQLRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
