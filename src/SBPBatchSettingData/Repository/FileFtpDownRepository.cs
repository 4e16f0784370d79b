/*
 * Maps tb_file rows onto file_ftp_downViewModel through the generic Repository base. Every
 * operation is inherited, and the constructor only forwards its arguments.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// FTP 下載步驟(tb_file)
    /// </summary>
    public class FileFtpDownRepository : Repository<tb_file, file_ftp_downViewModel>
    {
        public FileFtpDownRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }
    }
}
