/*
 * Parameterless delegate that supplies an IEmailClient each time it is called.
 */
using LorviRio.MgmtTool.Api.Interfaces;

namespace LorviRio.MgmtTool.Api.Services.Email;

public delegate IEmailClient EmailClientResolver();
