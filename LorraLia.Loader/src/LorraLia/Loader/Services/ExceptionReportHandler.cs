using System.IO;
using System.Threading.Tasks;
using LorraLia.Loader.Shared.Api;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PoeShared.UI;

namespace LorraLia.Loader.Services;

internal sealed class ExceptionReportHandler : IExceptionReportHandler
{
	private static readonly IFluentLog Log = typeof(ExceptionReportHandler).PrepareLogger();
	private readonly IHubConnection connection;

	public ExceptionReportHandler(IHubConnection connection)
	{
		this.connection = connection;
	}

	/// <summary>
	/// Returns the report id, or null when there is no response or the response has no data.
	/// </summary>
	public async Task<string?> UploadReportAsync(FileInfo exceptionReport)
	{
		Log.Info(() => $"Uploading file {exceptionReport.FullName}");
		// ConfigureAwait(false) means the rest runs off the caller's context, such as the WPF UI
		// thread.
		var responseMessage = await connection.SendException(exceptionReport).ConfigureAwait(false);
		Log.Debug(() => $"Upload complete, response message: {responseMessage.Dump()}");
		if (responseMessage == null)
		{
			Log.Warn(() => $"Failed to upload exception, response is null");
			return null;
		}
		// A response without Data is the only failure signal here, and it carries no cause.
		if (responseMessage.Data == null)
		{
			Log.Warn(() => $"Failed to upload exception: unknown error");
			return null;
		}
		Log.Info(() => $"Successfully uploaded exception, data: {responseMessage.Data.Dump()}");
		return responseMessage.Data.Id;
	}
}
