/*
 * Sends FCM push notifications to one or many registration tokens, either through
 * FirebaseMessaging.DefaultInstance or, when TestMode is on, through a random simulation that only
 * logs and waits. Batch sends first filter tokens against a distributed cache of known failures,
 * then split the rest into chunks of Options.ChunkSize and turn each per-token outcome into a
 * SendMessageResult. Failed results that carry a token are written back to that cache from both
 * batch paths and the single test-mode path, so the token is skipped on later sends until the
 * entry expires. Both cache steps run only when CheckTokenReceiving is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using FirebaseAdmin.Messaging;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using EvreVex.Galralin.Notifications.AppNotifications;
using Ixtetor.Galralin.Caching;
using Ixtetor.Galralin.DependencyInjection;

namespace EvreVex.Galralin.Notifications.Fcm;

[Dependency(TryRegister = true)]
public class DefaultFcmMessageSender : IFcmMessageSender, ITransientDependency
{
    public ILogger<DefaultFcmMessageSender> Logger { get; }
    protected IDistributedCache<FcmTokenCacheItem> TokenCache { get; }
    protected FcmTokenOptions Options { get; }
    protected GalralinNotificationsFcmOptions NotificationsOptions { get; }

    public DefaultFcmMessageSender(
        IDistributedCache<FcmTokenCacheItem> tokenCache,
        IOptionsMonitor<FcmTokenOptions> options,
        IOptionsMonitor<GalralinNotificationsFcmOptions> notificationOptions,
        ILogger<DefaultFcmMessageSender> logger)
    {
        TokenCache = tokenCache;
        // Both option sets are read once here, so an instance keeps the values it was built with
        // even if the monitored options change later.
        Options = options.CurrentValue;
        NotificationsOptions = notificationOptions.CurrentValue;
        Logger = logger;
    }

    /// <summary>
    /// Results come back in a flat list rather than grouped by chunk; the chosen mode decides
    /// whether tokens filtered out by the cache also get entries.
    /// </summary>
    public virtual async Task<List<SendMessageResult>> SendAsync(List<string> registrationTokens, string title, string body, Dictionary<string, string> data = null, CancellationToken cancellationToken = default)
    {
        if (NotificationsOptions.TestMode)
        {
            return await SendTestModeAsync(registrationTokens, title, body, data, cancellationToken);
        }

        return await SendProductionAsync(registrationTokens, title, body, data, cancellationToken);
    }

    /// <summary>
    /// TestMode 批量发送模拟
    /// </summary>
    protected virtual async Task<List<SendMessageResult>> SendTestModeAsync(
        List<string> registrationTokens,
        string title,
        string body,
        Dictionary<string, string> data,
        CancellationToken cancellationToken)
    {
        Logger.LogInformation(
            "FCM TestMode is enabled. Simulating message send. Title: {Title}, Body: {Body}, Tokens: {TokenCount}",
            title, body, registrationTokens.Count);

        // With CheckTokenReceiving off, this returns the caller's own list, so nothing is dropped
        // and the later Except yields no extra results.
        var tokens = await RemoveInvalidTokensAsync(registrationTokens);
        if (tokens.Count == 0)
        {
            Logger.LogWarning("No valid registration tokens provided for FCM message (TestMode).");
            // All tokens were filtered out, or the input was empty, so nothing is simulated; each
            // input token gets an InvalidToken result, and an empty input gives an empty list.
            return CreateInvalidTokenResults(registrationTokens);
        }

        var result = new List<SendMessageResult>();
        // ChunkSize must be positive; with zero, the division for chunkIndex throws on the first
        // pass.
        var chunkSize = Options.ChunkSize;
        var random = new Random();

        for (int i = 0; i < tokens.Count; i += chunkSize)
        {
            var tokenChunk = tokens.Skip(i).Take(chunkSize).ToList();
            var chunkIndex = (i / chunkSize) + 1;
            // Ceiling division; for example, 1201 tokens with ChunkSize 500 gives (1201 + 499) /
            // 500 = 3 chunks, taken at i = 0, 500 and 1000, with 201 tokens in the last chunk.
            var totalChunks = (tokens.Count + chunkSize - 1) / chunkSize;

            Logger.LogDebug(
                "Simulating message multicast (chunk {ChunkIndex}/{TotalChunks}): {TokenCount} tokens",
                chunkIndex, totalChunks, tokenChunk.Count);

            // 模拟网络延迟
            await Task.Delay(random.Next(50, 200), cancellationToken);

            foreach (var token in tokenChunk)
            {
                var mockResult = SimulateSendResult(token, random);
                result.Add(mockResult);
                // Simulated failures are cached like real ones, so a token that drew an error here
                // is filtered out by later calls while its entry lives.
                await CacheTokenIfNeededAsync(mockResult);
            }
        }

        // Except is set-based, so a token listed twice and filtered out yields one InvalidToken
        // result; these results are appended after all simulated ones.
        var invalidTokens = registrationTokens.Except(tokens).ToList();
        result.AddRange(CreateInvalidTokenResults(invalidTokens));

        Logger.LogInformation(
            "FCM TestMode simulation completed. Success: {SuccessCount}, Failed: {FailedCount}",
            result.Count(r => r.IsSuccess),
            result.Count(r => !r.IsSuccess));

        return result;
    }

    /// <summary>
    /// 生产环境批量发送
    /// </summary>
    protected virtual async Task<List<SendMessageResult>> SendProductionAsync(
        List<string> registrationTokens,
        string title,
        string body,
        Dictionary<string, string> data,
        CancellationToken cancellationToken)
    {
        var tokens = await RemoveInvalidTokensAsync(registrationTokens);
        if (tokens.Count == 0)
        {
            Logger.LogWarning("No valid registration tokens provided for FCM message.");
            // As in test mode, when nothing passes the filter, each input token is reported as
            // InvalidToken and Firebase is not called.
            return CreateInvalidTokenResults(registrationTokens);
        }

        var result = new List<SendMessageResult>();
        var chunkSize = Options.ChunkSize;

        for (int i = 0; i < tokens.Count; i += chunkSize)
        {
            var tokenChunk = tokens.Skip(i).Take(chunkSize).ToList();
            var chunkIndex = (i / chunkSize) + 1;
            var totalChunks = (tokens.Count + chunkSize - 1) / chunkSize;

            var chunkMessage = new MulticastMessage
            {
                Notification = new Notification
                {
                    Title = title,
                    Body = body
                },
                Data = data,
                Tokens = tokenChunk
            };

            Logger.LogDebug(
                "Send message multicast (chunk {ChunkIndex}/{TotalChunks}): {@message}",
                chunkIndex, totalChunks, chunkMessage);

            // Each chunk is a separate Firebase call; its Responses hold one entry per token in
            // the chunk, in the same order as tokenChunk.
            var sendResponse = await FirebaseMessaging.DefaultInstance.SendEachForMulticastAsync(chunkMessage, cancellationToken);
            foreach (var response in sendResponse.Responses)
            {
                // Responses carry no token themselves, so only failed results get a Token,
                // recovered from the request body in ResponseToResult.
                var singleResult = await ResponseToResult(response);
                result.Add(singleResult);
                await CacheTokenIfNeededAsync(singleResult);
            }
        }

        // Unlike test mode, tokens removed by the cache filter get no entry in this list.
        return result;
    }

    protected virtual List<SendMessageResult> CreateInvalidTokenResults(List<string> tokens)
    {
        // These results carry only the token and the InvalidToken code, with no MessageId or
        // exception.
        return tokens.Select(x => new SendMessageResult
        {
            Token = x,
            ErrorCode = "InvalidToken"
        }).ToList();
    }

    protected virtual async Task<List<string>> RemoveInvalidTokensAsync(List<string> registrationTokens)
    {
        if (!Options.CheckTokenReceiving)
        {
            return registrationTokens;
        }

        // Keeps the input order and any duplicates of tokens that pass the check.
        var result = new List<string>(registrationTokens.Count);
        foreach (var token in registrationTokens)
        {
            if (await IsValidToken(token))
                result.Add(token);
        }
        return result;
    }

    protected virtual async Task<bool> IsValidToken(string token)
    {
        // The cache key is derived from the token, so every call with the same token hits the same
        // entry.
        var cachedToken = await TokenCache.GetAsync(FcmTokenCacheItem.GetCacheKey(token));

        // No entry means the token has never been recorded as failing, so it is allowed through.
        if (cachedToken is null)
            return true;
        return cachedToken.CanReceive;
    }

    protected virtual async Task CacheTokenIfNeededAsync(SendMessageResult sendResult)
    {
        if (!Options.CheckTokenReceiving)
            return;

        // Only failures with a non-blank token are stored; successes and failures whose token
        // could not be recovered leave the cache untouched.
        if (!sendResult.IsSuccess && !string.IsNullOrWhiteSpace(sendResult.Token))
        {
            // Entries are always written with CanReceive false and expire after
            // Options.Expiration, after which IsValidToken lets the token through again.
            await TokenCache.SetAsync(FcmTokenCacheItem.GetCacheKey(sendResult.Token), new FcmTokenCacheItem()
            {
                Token = sendResult.Token,
                CanReceive = false,
                Error = sendResult.ToString(),
            }, new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = Options.Expiration,
            });
        }
    }

    public virtual async Task<SendMessageResult> SendAsync(string registrationToken, string title, string body, Dictionary<string, string> data = null, CancellationToken cancellationToken = default)
    {
        if (NotificationsOptions.TestMode)
        {
            return await SendAsyncTestModeAsync(registrationToken, title, body, data, cancellationToken);
        }

        return await SendAsyncProductionAsync(registrationToken, title, body, data, cancellationToken);
    }

    /// <summary>
    /// TestMode 单条发送模拟
    /// </summary>
    protected virtual async Task<SendMessageResult> SendAsyncTestModeAsync(
        string registrationToken,
        string title,
        string body,
        Dictionary<string, string> data,
        CancellationToken cancellationToken)
    {
        Logger.LogInformation(
            "FCM TestMode is enabled. Simulating message send. Title: {Title}, Body: {Body}, Token: {Token}",
            title, body, registrationToken);

        // TestMode 下仍然校验 Token 缓存状态
        if (!await IsValidToken(registrationToken))
        {
            // A token blocked by the cache returns at once, with no simulated delay and no new
            // cache write.
            Logger.LogWarning("Invalid token detected in TestMode: {Token}", registrationToken);
            return new SendMessageResult()
            {
                Token = registrationToken,
                ErrorCode = "InvalidToken"
            };
        }

        // 模拟网络延迟
        var random = new Random();
        // Cancelling the token ends this delay with a cancellation exception, before any result is
        // produced.
        await Task.Delay(random.Next(30, 150), cancellationToken);

        // 模拟发送结果
        var result = SimulateSendResult(registrationToken, random);
        await CacheTokenIfNeededAsync(result);
        return result;
    }

    /// <summary>
    /// 生产环境单条发送
    /// </summary>
    protected virtual async Task<SendMessageResult> SendAsyncProductionAsync(
        string registrationToken,
        string title,
        string body,
        Dictionary<string, string> data,
        CancellationToken cancellationToken)
    {
        Message message = new Message
        {
            Notification = new Notification
            {
                Title = title,
                Body = body
            },
            Data = data,
            Token = registrationToken,
        };

        Logger.LogDebug("Send message: {@message}", message);

        // The returned message id is the only field set here; this path does not check or write
        // the token cache.
        var response = await FirebaseMessaging.DefaultInstance.SendAsync(message);
        return new SendMessageResult
        {
            MessageId = response
        };
    }

    protected virtual async Task<SendMessageResult> ResponseToResult(SendResponse response)
    {
        var result = new SendMessageResult()
        {
            MessageId = response.MessageId,
            Exception = response.Exception
        };
        if (response.Exception != null)
        {
            // The FCM-specific code wins when present; otherwise the general error code's name is
            // used.
            result.ErrorCode = response.Exception.MessagingErrorCode?.ToString() ??
                               response.Exception.ErrorCode.ToString() ?? "Unknown";
            // Marks the result for token deletion when IsInvalidFcmToken sees an unregistered or
            // invalid-argument error.
            result.ShouldDeleteToken = IsInvalidFcmToken(response.Exception);
            if (response.Exception?.HttpResponse?.Content != null)
            {
                result.ResponseContent = await response.Exception.HttpResponse.Content.ReadAsStringAsync();
            }

            if (response.Exception?.HttpResponse?.RequestMessage?.Content != null)
            {
                // The response lacks the target token, so it is read back from the JSON body of
                // the failed request; Token stays null when that body is absent.
                var request = await response.Exception.HttpResponse.RequestMessage.Content
                    .ReadFromJsonAsync<FirebaseSendRequest>();
                result.Token = request?.Message?.Token;
            }
        }

        return result;
    }

    /// <summary>
    /// 模拟发送结果生成
    /// 常见 FCM 错误码：
    /// - UNREGISTERED: 设备未注册或 Token 已失效
    /// - INVALID_ARGUMENT: 请求参数无效
    /// - QUOTA_EXCEEDED: 配额超限
    /// - UNAVAILABLE: 服务暂时不可用
    /// - INTERNAL: 内部服务器错误
    /// </summary>
    protected virtual SendMessageResult SimulateSendResult(string token, Random random)
    {
        // The roll is 0–99; for example, 94 gives success, 95–97 give UNREGISTERED, 98 gives
        // INVALID_ARGUMENT and 99 picks one of the transient codes.
        var roll = random.Next(100);

        // 95% 成功率
        if (roll < 95)
        {
            return new SendMessageResult
            {
                Token = token,
                MessageId = $"test-{Guid.NewGuid():N}"
            };
        }

        // 3% UNREGISTERED (设备未注册/Token 失效)
        if (roll < 98)
        {
            return new SendMessageResult
            {
                Token = token,
                ErrorCode = "UNREGISTERED",
                ShouldDeleteToken = false
            };
        }

        // 1% INVALID_ARGUMENT (请求参数无效)
        if (roll < 99)
        {
            return new SendMessageResult
            {
                Token = token,
                ErrorCode = "INVALID_ARGUMENT",
                ShouldDeleteToken = false
            };
        }

        // 1% 其他瞬时错误 (QUOTA_EXCEEDED, UNAVAILABLE, INTERNAL)
        var transientErrors = new[] { "QUOTA_EXCEEDED", "UNAVAILABLE", "INTERNAL" };
        // A second random draw picks one of the three codes with equal chance.
        return new SendMessageResult
        {
            Token = token,
            ErrorCode = transientErrors[random.Next(transientErrors.Length)]
        };
    }

    /// <summary>
    /// https://firebase.google.com/docs/cloud-messaging/error-codes?hl=zh-cn
    /// </summary>
    protected virtual bool IsInvalidFcmToken(FirebaseMessagingException ex)
    {
        var errorCode = ex.MessagingErrorCode?.ToString() ??
                        ex.ErrorCode.ToString() ?? "Unknown";
        // The name check is case-insensitive, so "Unregistered" matches "UNREGISTERED", but
        // "InvalidArgument" does not contain "INVALID_ARGUMENT"; the enum comparisons cover that
        // case.
        return errorCode.Contains("UNREGISTERED", StringComparison.OrdinalIgnoreCase) ||
               errorCode.Contains("INVALID_ARGUMENT", StringComparison.OrdinalIgnoreCase) ||
               ex.MessagingErrorCode == MessagingErrorCode.Unregistered ||
               ex.MessagingErrorCode == MessagingErrorCode.InvalidArgument;
    }

    /// <summary>
    /// Models the request body sent to Firebase, used only to read back the target token of a
    /// failed send.
    /// </summary>
    internal class FirebaseSendRequest
    {
        [JsonProperty("message")]
        public Message Message { get; set; }

        [JsonProperty("validate_only")]
        public bool ValidateOnly { get; set; }
    }
}
