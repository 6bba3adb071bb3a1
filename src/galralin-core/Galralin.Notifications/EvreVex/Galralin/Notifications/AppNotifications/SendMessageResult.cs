namespace EvreVex.Galralin.Notifications.AppNotifications;

public class SendMessageResult
{
    public string Token { get; set; }

    public string MessageId { get; set; }

    public string ErrorCode { get; set; }

    public bool ShouldDeleteToken { get; set; }

    public Exception Exception { get; set; }

    public string ResponseContent { get; set; }

    public bool IsSuccess => string.IsNullOrEmpty(ErrorCode);

    public override string ToString()
    {
        return IsSuccess
            ? $"Token: {Token}, MessageId: {MessageId}"
            : $"Token: {Token}, ErrorCode: {ErrorCode}, Exception: {Exception?.Message}, Response: {ResponseContent}";
    }
}
