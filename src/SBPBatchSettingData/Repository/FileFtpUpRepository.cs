/*
 * Maps tb_file rows onto file_ftp_upViewModel through the generic Repository base. Every operation
 * is inherited, and the constructor only forwards its arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// FTP 上傳步驟(tb_file)
    /// </summary>
    public class FileFtpUpRepository : Repository<tb_file, file_ftp_upViewModel>
    {
        public FileFtpUpRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
