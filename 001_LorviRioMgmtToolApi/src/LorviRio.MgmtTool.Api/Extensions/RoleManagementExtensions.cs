/*
 * Builds claim lookups for role-based authorisation from the database and from claim lists.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using LorviRio.MgmtTool.Api.Dto;
using LorviRio.MgmtTool.Dal;

namespace LorviRio.MgmtTool.Api.Extensions
{
    public static class RoleManagementExtensions
    {
        /// <summary>
        /// Loads every role claim into memory and groups the claims by role id. Each claim type
        /// maps to true only when ClaimValue is exactly "true", so "True" maps to false. If one
        /// role has the same claim type twice, ToDictionary throws.
        /// </summary>
        public static async Task<Dictionary<Guid, Dictionary<string, bool>>> GetRoleClaimsDictionary(this MgmtToolDbContext dbContext)
        {
            var roleClaims = await dbContext.RoleClaims.ToListAsync();
            return roleClaims.GroupBy(rc => rc.RoleId).ToDictionary(group => group.Key, group =>
                group.Select(rc => new RoleClaimDto() { Type = rc.ClaimType!, Selected = rc.ClaimValue == "true" }).ToDictionary(k => k.Type, v => v.Selected));
        }

        /// <summary>
        /// Removes exact duplicates, then keeps one claim per type, preferring the value "true".
        /// For example, admin "false", admin "true" and view "false" give admin "true" and view
        /// "false". When no claim of a type is "true", the first claim of that type is kept.
        /// </summary>
        public static List<Claim> Prioritize(this IEnumerable<Claim> claims)
        {
            return claims.DistinctBy(claim => (claim.Type, claim.Value)).GroupBy(claim => claim.Type)
                .Select(group =>
                group.OrderByDescending(claim => claim.Value == "true").First()).ToList();
        }
    }
}
