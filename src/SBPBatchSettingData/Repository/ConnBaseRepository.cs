/*
 * Shared repository for tb_conn rows of one connection type, projected into a caller-chosen view
 * model. Conns narrows the untracked set by conn_type_key and View projects it, so reads see only
 * that type. SaveAsync walks the tracked tb_conn entries before delegating to the base save. It
 * fills any missing conn_type_key and runs passwords through ConnPassword, so the stored value has
 * the form that encrypt_method_key calls for.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using SBPBatchSettingData.Models;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 連線設定(tb_conn)共用：限定一種連線類別(conn_type_key 為 null 時不限)，存檔時密碼依 encrypt_method_key 加密
    /// </summary>
    public class ConnBaseRepository<TViewModel> : Repository<tb_conn, TViewModel> where TViewModel : class, new()
    {
        /// <summary>
        /// Set once by the subclass constructor; ConnDBRepository, for example, passes "006|1".
        /// </summary>
        protected readonly string conn_type_key;

        public ConnBaseRepository(CommSBPEntities db, string loginUserName, string repository_name, string action, string conn_type_key)
            : base(db, loginUserName, repository_name, action)
        {
            this.conn_type_key = conn_type_key;
        }

        protected IQueryable<tb_conn> Conns()
        {
            IQueryable<tb_conn> conns = db.Set<tb_conn>().AsNoTracking();
            return conn_type_key == null ? conns : conns.Where(c => c.conn_type_key == conn_type_key);
        }

        protected override IQueryable<TViewModel> View()
        {
            return Conns().Select(Projection<tb_conn, TViewModel>());
        }

        /// <summary>
        /// 存檔：新增或改過之密碼依加密方式加密；只改加密方式時以原方式解密後重新加密
        /// </summary>
        public new async Task SaveAsync(string message)
        {
            // SaveAsync is declared with new, not override, so a call through a Repository-typed
            // reference runs the base save without this encryption step.
            try
            {
                // Refreshes entry states and IsModified flags from the current entity values so
                // the checks below see every edit.
                db.ChangeTracker.DetectChanges();
                foreach (EntityEntry<tb_conn> entry in db.ChangeTracker.Entries<tb_conn>().ToList())
                {
                    tb_conn conn = entry.Entity;
                    if (entry.State == EntityState.Added)
                    {
                        // New rows with no conn_type_key take this repository's type. The supplied
                        // password is plain text and is encrypted once.
                        conn.conn_type_key = conn.conn_type_key ?? conn_type_key;
                        conn.password = ConnPassword.Encrypt(conn.encrypt_method_key, conn.password);
                    }
                    else if (entry.State == EntityState.Modified)
                    {
                        conn.conn_type_key = conn.conn_type_key ?? conn_type_key;
                        var password = entry.Property(c => c.password);
                        var method = entry.Property(c => c.encrypt_method_key);
                        // A changed password is taken as new plain text and encrypted with the
                        // current method, even when the method changed too.
                        if (password.IsModified)
                        {
                            conn.password = ConnPassword.Encrypt(conn.encrypt_method_key, conn.password);
                        }
                        else if (method.IsModified)
                        {
                            // Only the method changed, so the stored value is decrypted with the
                            // original method and re-encrypted with the new one. Going from 046|0
                            // to 046|1, plain text becomes Base64 ciphertext; going back, it
                            // returns to plain text.
                            conn.password = ConnPassword.Encrypt(conn.encrypt_method_key, ConnPassword.Decrypt((string)method.OriginalValue, conn.password));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An error here is recorded, but base.SaveAsync still runs with the message.
                DidError = true;
                ErrorMessage = SBPUTIL.util.GetException(ex);
            }
            await base.SaveAsync(message);
        }
    }
}
