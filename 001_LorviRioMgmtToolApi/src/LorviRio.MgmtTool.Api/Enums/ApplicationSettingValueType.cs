using System;
using System.Collections.Generic;

namespace LorviRio.MgmtTool.Api.Enums
{
    /// <summary>
    /// Designtime type of a value. Determines if the value is displayed as input field or checkbox.
    /// </summary>
    public enum ApplicationSettingValueType
    {
        /// <summary>
        /// Explicit values keep each member's number fixed even if members are reordered.
        /// </summary>
        Alphanumeric = 0, // input text
        Password = 1, // input password , if a value is not provided the prop setter should be ignored
        Numeric = 2, // input number
        Boolean = 3, //checkbox
        List = 4, //Dropwdown
        Enum = 5, //Dropdown with Display Props
    }
}
