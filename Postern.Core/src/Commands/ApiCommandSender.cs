using Postern.Core.Api;
using Postern.Core.Models;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Postern.Core.Commands;

/// <summary>
/// Send commands to the mail engine through the local API client. With no
/// client, the mail service is reported as not running.
/// </summary>
public sealed class ApiCommandSender(Func<PosternApiClient?> api) : ICommandSender
{
	private readonly Func<PosternApiClient?> _api = api;

	public Task<CommandBatchResult> SendAsync(
		IReadOnlyList<MailCommand> commands, CancellationToken ct)
	{
		// A missing client surfaces as a "network" error, which CommandRunner reports as a
		// whole-batch failure.
		var client = _api() ?? throw new PosternApiException(null, "network",
			"The mail service on this computer is not running.");
		return client.SendCommandsAsync(commands, ct);
	}
}
