using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 壓縮檔密碼(tb_zip_file_pwd)
    /// </summary>
    public class ZipFilePwdRepository : Repository<tb_zip_file_pwd, zip_file_pwdViewModel>
    {
        public ZipFilePwdRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 此筆資料之 INSERT 敘述
        /// </summary>
        public string get_insert_sql(long zip_seq)
        {
            return Get_insert_sqlAsync(zip_seq).Result;
        }

        /// <summary>
        /// 此筆資料之 UPDATE 敘述
        /// </summary>
        public string get_update_sql(long zip_seq)
        {
            return Get_update_sqlAsync(zip_seq).Result;
        }
    }
}
