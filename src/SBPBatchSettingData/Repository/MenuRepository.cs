/*
 * Lists menus, optionally only those that contain a given page, and pages the result through the
 * base PageAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 選單
    /// </summary>
    public class MenuRepository : Repository<tb_menu, menuViewModel>
    {
        public MenuRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// 選單清單，page_name 有值時限含此頁面之選單
        /// </summary>
        public Task<List<menuViewModel>> QueryAsync(int pageSize, int pageNumber, Expression<Func<menuViewModel, bool>> filter, string page_name, bool order_type)
        {
            IQueryable<tb_menu> menus = db.Set<tb_menu>().AsNoTracking();
            if (!string.IsNullOrEmpty(page_name))
            {
                // Keeps menus that have a tb_program_page_menu row pairing them with page_name. An
                // empty or null page_name skips this test.
                menus = menus.Where(m => db.Set<tb_program_page_menu>().Any(x => x.page_name == page_name && x.menu_no == m.menu_no));
            }
            // The page test runs on entities first. The base Projection then maps rows to
            // menuViewModel, and the caller's expanded filter applies to the view model.
            return PageAsync(menus.Select(Projection<tb_menu, menuViewModel>()).Where(filter.Expand()), pageSize, pageNumber, order_type);
        }
    }
}
