/*
 * Internal CompareMode selects exact equality or prefix matching.
 */
using System.Linq.Expressions;
using LorviRio.MgmtTool.Api.Helpers;

namespace LorviRio.MgmtTool.Api.Extensions;

internal enum CompareMode
{
    Equals,
    StartsWith
}
