using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 解壓縮檔迴圈密碼(tb_unzip_file_loop_pwd)
    /// </summary>
    public class UnzipFileLoopPwdRepository : Repository<tb_unzip_file_loop_pwd, unzip_file_loop_pwdViewModel>
    {
        public UnzipFileLoopPwdRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 此筆資料之 INSERT 敘述
        /// </summary>
        public string get_insert_sql(long file_loop_seq)
        {
            return Get_insert_sqlAsync(file_loop_seq).Result;
        }

        /// <summary>
        /// 此筆資料之 UPDATE 敘述
        /// </summary>
        public string get_update_sql(long file_loop_seq)
        {
            return Get_update_sqlAsync(file_loop_seq).Result;
        }
    }
}
