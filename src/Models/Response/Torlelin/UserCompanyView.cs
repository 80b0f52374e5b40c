/*
 * Response shapes for users and their access: a company lists its stores, a store lists permission
 * entries, and each permission entry carries arrays of company and store ids. A user holds a flat
 * list of those permission entries.
 */
using System.Collections.Generic;

namespace obrono.lib.helpers.Models.Response.Torlelin
{
    public class UserCompaniesView : Request.Torlelin.UserCompanyRequest
    {
        public List<UserStoresView> Stores { get; set; }

    }

    public class UserPermissionsView : Request.Torlelin.UserPermissionRequest
    {
        public long[] IdEmpresas { get; set; }

        public long[] IdLojas { get; set; }

    }

    public class UserStoresView : Request.Torlelin.UserStoreRequest
    {
        public List<UserPermissionsView> Items { get; set; }
    }

    public class UserView : Request.Torlelin.UserRequest
    {
        /// <summary>
        /// Empresa, Lojas, Permissoes
        /// </summary>
        public List<UserPermissionsView> Permissions { get; set; }
    }
}
