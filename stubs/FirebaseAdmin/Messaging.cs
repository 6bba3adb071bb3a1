// Stand-in for the Firebase Admin SDK's messaging and for the FCM service itself, which can't be reached from here:
// devices register their tokens with it, and each message to a registered token is delivered to that device's inbox.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;

namespace FirebaseAdmin.Messaging;

public sealed class FirebaseMessaging
{
    private static readonly ConcurrentDictionary<string, ConcurrentQueue<Message>> Devices = new();
    private static long _lastMessageId;

    public static FirebaseMessaging DefaultInstance { get; internal set; }

    /// <summary>The device's part: registers its token and returns the inbox of the messages it receives.</summary>
    public static IReadOnlyCollection<Message> RegisterDevice(string token)
    {
        return Devices.GetOrAdd(token, _ => new ConcurrentQueue<Message>());
    }

    public Task<string> SendAsync(Message message)
    {
        var response = Send(message);
        return response.Exception == null ? Task.FromResult(response.MessageId) : Task.FromException<string>(response.Exception);
    }

    public Task<BatchResponse> SendEachForMulticastAsync(MulticastMessage message, CancellationToken cancellationToken = default)
    {
        var responses = message.Tokens
            .Select(token => Send(new Message { Token = token, Notification = message.Notification, Data = message.Data }))
            .ToList();
        return Task.FromResult(new BatchResponse(responses));
    }

    private static SendResponse Send(Message message)
    {
        if (string.IsNullOrEmpty(message.Token))
        {
            return Fail(message, MessagingErrorCode.InvalidArgument, ErrorCode.InvalidArgument, HttpStatusCode.BadRequest);
        }

        if (!Devices.TryGetValue(message.Token, out var inbox))
        {
            return Fail(message, MessagingErrorCode.Unregistered, ErrorCode.NotFound, HttpStatusCode.NotFound);
        }

        inbox.Enqueue(message);
        return new SendResponse { MessageId = $"messages/{Interlocked.Increment(ref _lastMessageId)}" };
    }

    private static SendResponse Fail(Message message, MessagingErrorCode messagingErrorCode, ErrorCode errorCode, HttpStatusCode status)
    {
        var response = new HttpResponseMessage(status)
        {
            RequestMessage = new HttpRequestMessage(HttpMethod.Post, "messages:send")
            {
                Content = JsonContent.Create(new { message, validate_only = false })
            },
            Content = JsonContent.Create(new { error = new { code = (int)status, status = errorCode.ToString() } })
        };
        return new SendResponse
        {
            Exception = new FirebaseMessagingException(messagingErrorCode, errorCode, response)
        };
    }
}

public class Notification
{
    public string Title { get; set; }
    public string Body { get; set; }
}

public class Message
{
    public string Token { get; set; }
    public Notification Notification { get; set; }
    public IReadOnlyDictionary<string, string> Data { get; set; }
}

public class MulticastMessage
{
    public IReadOnlyList<string> Tokens { get; set; }
    public Notification Notification { get; set; }
    public IReadOnlyDictionary<string, string> Data { get; set; }
}

public class BatchResponse(IReadOnlyList<SendResponse> responses)
{
    public IReadOnlyList<SendResponse> Responses { get; } = responses;
}

public class SendResponse
{
    public string MessageId { get; init; }
    public FirebaseMessagingException Exception { get; init; }
}

public enum MessagingErrorCode
{
    InvalidArgument,
    Unregistered,
}

public class FirebaseMessagingException(MessagingErrorCode messagingErrorCode, ErrorCode errorCode, HttpResponseMessage response)
    : Exception($"FCM refused the message: {messagingErrorCode}")
{
    public MessagingErrorCode? MessagingErrorCode { get; } = messagingErrorCode;
    public ErrorCode ErrorCode { get; } = errorCode;
    public HttpResponseMessage HttpResponse { get; } = response;
}
