/*
 * Base for websocket endpoints: each request gets a ConnectionContext, is upgraded, registered
 * with the connection manager and read in a loop, and every decoded RallaRen command is handed to
 * the subclass's OnCommandReceived. A request without a token query becomes a device (CB)
 * connection. A request with a token that parses becomes a UI connection linked to the socket of
 * the token's device, and a token that fails gives 401 before the upgrade. When the loop ends,
 * OnDisconnected removes the socket from the manager.
 */
using System.Net.WebSockets;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using LorviRio.MgmtTool.Api.Interfaces;
using LorviRio.MgmtTool.Shared.Configuration;
using LorviRio.MgmtTool.Shared.RallaRen;

namespace LorviRio.MgmtTool.Api.Services.DeviceHub.WebSocketServer;

/// <summary>
/// Accepts websockets (see MapWebSocketManager) and hands each received RallaRen command to <see cref="OnCommandReceived"/>.
/// A socket with a web-ui token in its query ("token") is a web-ui socket connected to its device's socket, all others are devices.
/// </summary>
public abstract class WebSocketHubBase
{
	protected readonly IWebSocketConnectionManager _connectionManager;
	protected readonly ILogger _logger;

	protected WebSocketHubBase(IWebSocketConnectionManager connectionManager, ILogger logger)
	{
		_connectionManager = connectionManager;
		_logger = logger;
	}

	public virtual void RegisterCommandProcessors(IServiceProvider serviceProvider)
	{
	}

	public abstract Task OnCommandReceived(WebSocket socket, RawResult rawResult, ConnectionContext context);

	public virtual async Task OnDisconnected(WebSocket socket) =>
		await _connectionManager.RemoveSocket(_connectionManager.GetSocketId(socket));

	public virtual bool IsLoggedIn(WebSocket socket) => _connectionManager.IsLoggedIn(socket);

	public async Task HandleAsync(HttpContext httpContext)
	{
		var services = httpContext.RequestServices;
		var context = CreateContext(httpContext, services);
		if (context == null)
		{
			httpContext.Response.StatusCode = StatusCodes.Status401Unauthorized;
			return;
		}
		// Linked to RequestAborted so the receive loop also stops when the HTTP request is
		// aborted; the source is disposed in the finally block.
		context.CancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(httpContext.RequestAborted);

		using var socket = await httpContext.WebSockets.AcceptWebSocketAsync();
		_connectionManager.AddSocket(socket, context);

		// A UI socket is kept only while its device is connected; otherwise it is removed right
		// after being added and the handler returns without entering the receive loop.
		if (context.Type == WebSocketType.UI)
		{
			if (!_connectionManager.TryGetSocket(context.DeviceId, out var deviceSocket))
			{
				_logger.LogInformation("/S={serial} Web-ui socket closed as the device is not connected", context.DeviceId);
				await _connectionManager.RemoveSocket(_connectionManager.GetSocketId(socket));
				return;
			}
			_connectionManager.Connect(socket, deviceSocket);
		}

		var commandFactory = services.GetRequiredService<IRallaRenCommandFactory>();
		var loggingOptions = services.GetRequiredService<IOptionsMonitor<LoggingConfig>>();
		var cancellationToken = context.CancellationTokenSource.Token;
		try
		{
			while (socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
			{
				// ReadAsync supplies the frames; a result without Success, such as the end of the
				// stream, ends the loop.
				var rawResult = await RallaRenExtensions.ReceiveCommandResponse<WebSocket>(ReadAsync, commandFactory, _logger,
					cancellationToken, loggingOptions.CurrentValue.Rallaren, socket);
				if (!rawResult.Success)
					break;

				await _connectionManager.ValidateSocket(socket, cancellationToken);

				// not awaited: processors may wait for replies that this loop receives
				_ = OnCommandReceived(socket, rawResult, context);
			}
		}
		catch (Exception ex) when (ex is OperationCanceledException or WebSocketException)
		{
			_logger.LogDebug("ws{socket} Receiving ended: {message}", socket.GetHashCode(), ex.Message);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "ws{socket} Receiving failed", socket.GetHashCode());
		}
		finally
		{
			// Runs on every exit from the loop, including errors and cancellation, so the socket
			// leaves the connection manager.
			await OnDisconnected(socket);
			context.CancellationTokenSource.Dispose();
		}
	}

	/// <summary>
	/// Returns a device (CB) context when the query has no token, a UI context bound to the token's
	/// device when the token validates and parses, and null otherwise. Validation exceptions are
	/// only logged, so they also end in null.
	/// </summary>
	private ConnectionContext CreateContext(HttpContext httpContext, IServiceProvider services)
	{
		var context = new ConnectionContext(WebSocketType.CB)
		{
			Url = $"{httpContext.Request.Scheme}://{httpContext.Request.Host}",
		};

		var token = httpContext.Request.Query["token"].ToString();
		if (string.IsNullOrEmpty(token))
			return context;

		try
		{
			var webUiService = services.GetRequiredService<IWebUiService>();
			context.Token = webUiService.ParseWebUiToken(webUiService.ValidateToken(token));
		}
		catch (Exception ex)
		{
			_logger.LogInformation("Web-ui socket rejected: {message}", ex.Message);
		}

		if (context.Token == null)
			return null;

		context.Type = WebSocketType.UI;
		context.DeviceId = context.Token.DeviceId;
		return context;
	}

	private static async Task<int> ReadAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken, WebSocket socket, RallaRenReceiveContext context)
	{
		var result = await socket.ReceiveAsync(buffer, cancellationToken);
		context.MessageType = result.MessageType;
		context.EndOfMessage = result.EndOfMessage;
		// Returning -1 marks a close frame for the caller; the message type and end-of-message
		// flag are kept in the receive context for it.
		return result.MessageType == WebSocketMessageType.Close ? -1 : result.Count;
	}
}
