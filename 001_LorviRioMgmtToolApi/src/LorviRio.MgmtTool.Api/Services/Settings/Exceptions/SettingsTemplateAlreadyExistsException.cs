/*
 * Exception recording the name of a settings template that already exists; no message is passed to
 * the base class.
 */
using System;

namespace LorviRio.MgmtTool.Api.Services.Settings.Exceptions;

public class SettingsTemplateAlreadyExistsException : Exception
{
    public string TemplateName { get; private set; }

    public SettingsTemplateAlreadyExistsException(string templateName) : base()
    {
        TemplateName = templateName;
    }
}
