/*
 * General API response carrying a result code and optional string parameters. Every constructor
 * chains down to the parameterless one, so new fields initialised there reach all three.
 */
using System.Collections.Generic;
using LorviRio.MgmtTool.Api.Enums;

namespace LorviRio.MgmtTool.Api.Dto
{
    /// <summary>
    /// general Api response Model
    /// </summary>
    public class ApiResponse
    {
        public ApiResponse()
        {
        }

        public ApiResponse(ApiResponseCode code) : this()
        {
            Code = code;
        }

        /// <summary>
        /// Params stays null unless this overload is used; new ApiResponse(code, "x", "y") stores
        /// the list ["x", "y"].
        /// </summary>
        public ApiResponse(ApiResponseCode code, params string[] p) : this(code)
        {
            Params = p.ToList();
        }

        public ApiResponseCode Code { get; set; }

        public List<string>? Params { get; set; }

        public bool ConcatParams { get; set; }
    }
}
