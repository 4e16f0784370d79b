/*
 * Lists every connection setting, whatever its type, with readable descriptions of its connection
 * type and encryption method taken from the shared code table tb_code. The base repository
 * receives null as its type key, where the SBP and SMTP repositories pass a fixed key.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 各類連線設定，附連線類別與加密方式說明
    /// </summary>
    public class ConnRepository : ConnBaseRepository<connViewModel>
    {
        public ConnRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action, null)
        {
        }

        protected override IQueryable<connViewModel> View()
        {
            // Both joins are left joins on the same tb_code table. A connection whose type or
            // encryption key has no code row still appears, with conn_type or encrypt_method left
            // empty.
            return from c in Conns()
                   join t in db.tb_code on c.conn_type_key equals t.code_key into types
                   from t in types.DefaultIfEmpty()
                   join m in db.tb_code on c.encrypt_method_key equals m.code_key into methods
                   from m in methods.DefaultIfEmpty()
                   select new connViewModel
                   {
                       remote_conn_id = c.remote_conn_id,
                       conn_type_key = c.conn_type_key,
                       db_provider = c.db_provider,
                       conn_string = c.conn_string,
                       user_name = c.user_name,
                       password = c.password,
                       encrypt_method_key = c.encrypt_method_key,
                       creator = c.creator,
                       create_time = c.create_time,
                       conn_type = t.code_desc,
                       encrypt_method = m.code_desc
                   };
        }
    }
}
