/*
 * Maps tb_file rows onto file_httpViewModel through the generic Repository base. Every operation
 * is inherited, and the constructor only forwards its arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// HTTP 步驟(tb_file)
    /// </summary>
    public class FileHttpRepository : Repository<tb_file, file_httpViewModel>
    {
        public FileHttpRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
