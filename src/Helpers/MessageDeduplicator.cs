using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.MineNor.Helpers
{
    /// <summary>
    /// Дедупликация входящих сообщений: повтор идентичного запроса в течение окна
    /// отдаётся из кэша и её НЕ НУЖНО передавать в обработчик — иначе дублируются заказы.
    /// </summary>
    internal class MessageDeduplicator
    {
        /// <summary>
        /// A single window applies to both the logged-message map and the response cache.
        /// </summary>
        private static readonly TimeSpan DedupWindow = TimeSpan.FromSeconds(5);

        private readonly ILog _log;
        /// <summary>
        /// Neither dictionary is thread-safe. Each is accessed only under a lock on itself.
        /// </summary>
        private readonly Dictionary<string, DateTime> _recentMessages = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, (DateTime At, string ResponseJson)> _responseCache =
            new Dictionary<string, (DateTime, string)>();

        public MessageDeduplicator(ILog log)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>Логирует пришедшее сообщение с меткой о повторном запросе, если найдено в окне.</summary>
        public void LogReceivedMessage(string messageText)
        {
            // A repeat does not refresh the timestamp, so the window counts from the first
            // sighting. With arrivals at 0s, 3s and 6s, the 3s one is flagged, and by 6s the entry
            // is pruned, so it logs as new.
            var dedupKey = ExtractDedupKey(messageText);
            var now = DateTime.UtcNow;

            lock (_recentMessages)
            {
                PruneRecentMessages(now);

                if (_recentMessages.TryGetValue(dedupKey, out var previousAt) &&
                    now - previousAt <= DedupWindow)
                {
                    var ageSeconds = (now - previousAt).TotalSeconds;
                    _log.Info($"[DEDUP] Duplicate request after {ageSeconds:F1}s: {dedupKey}");
                    return;
                }

                _recentMessages[dedupKey] = now;
            }

            _log.Info("Receive: " + messageText);
        }

        /// <summary>
        /// A stored null response counts as a miss.
        /// </summary>
        public bool TryGetCachedResponse(string dedupKey, out string responseJson)
        {
            responseJson = null;

            lock (_responseCache)
            {
                PruneResponseCache();

                if (_responseCache.TryGetValue(dedupKey, out var cached) &&
                    DateTime.UtcNow - cached.At <= DedupWindow)
                {
                    responseJson = cached.ResponseJson;
                }
            }

            return responseJson != null;
        }

        public void StoreResponse(string dedupKey, string responseJson)
        {
            lock (_responseCache)
            {
                PruneResponseCache();
                _responseCache[dedupKey] = (DateTime.UtcNow, responseJson);
            }
        }

        /// <summary>
        /// Ключ дедупликации — каноническая проекция (method + args + data + body + filters), без
        /// message_id и TTL: повтор любого запроса с тем же содержимым ложится в один бакет.
        /// </summary>
        public static string ExtractDedupKey(string messageText)
        {
            // The key is "method|args|data|body|filters". Requests whose JSON differs only in property
            // order get different keys. Text without a method, or that fails to parse, is keyed by
            // its trimmed text, and null by an empty string.
            try
            {
                var jmessage = JObject.Parse(messageText);
                var method = jmessage["headers"]?["method"]?.ToString();
                if (!string.IsNullOrEmpty(method))
                {
                    return string.Join("|",
                        method,
                        ToKeyPart(jmessage["headers"]?["args"]),
                        ToKeyPart(jmessage["data"]),
                        ToKeyPart(jmessage["body"]),
                        ToKeyPart(jmessage["filters"]));
                }
            }
            catch (Exception)
            {
                // Не JSON — дедуплицируем по тексту.
            }

            return messageText?.Trim() ?? string.Empty;
        }

        /// <summary>Клонирует кэшированный ответ под message_id текущего запроса.</summary>
        public static string WithMessageUuid(string responseJson, string messageUuid)
        {
            // Sets or overwrites message_uuid. If parsing fails, the cached text is returned with
            // its old uuid.
            try
            {
                var jresponse = JObject.Parse(responseJson);
                jresponse["message_uuid"] = messageUuid;
                return jresponse.ToString(Formatting.None);
            }
            catch (Exception)
            {
                // Если кэшированный ответ не разбирается, не мешаем обработке запроса.
                return responseJson;
            }
        }

        private static string ToKeyPart(JToken token)
        {
            // A missing part and a literal {} produce the same key part.
            return token?.ToString(Formatting.None) ?? "{}";
        }

        private void PruneRecentMessages(DateTime now)
        {
            foreach (var key in _recentMessages.Where(kvp => now - kvp.Value > DedupWindow).Select(kvp => kvp.Key).ToList())
                _recentMessages.Remove(key);
        }

        private void PruneResponseCache()
        {
            var now = DateTime.UtcNow;
            foreach (var key in _responseCache.Where(kvp => now - kvp.Value.At > DedupWindow).Select(kvp => kvp.Key).ToList())
                _responseCache.Remove(key);
        }
    }
}
