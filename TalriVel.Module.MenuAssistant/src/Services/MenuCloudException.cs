/*
 * An exception whose UserMessage holds the readable text it was built with, also used as Message,
 * optionally wrapping the lower-level cause.
 */
namespace TalriVel.Module.MenuAssistant.Services;

/// <summary>
/// HTTP/JSON 客户端抛出的可读异常。HttpRequestException 等传输层错误会在此边界转换。
/// </summary>
public class MenuCloudException(string userMessage, Exception? innerException = null)
    : Exception(userMessage, innerException)
{
    public string UserMessage { get; } = userMessage;
}
