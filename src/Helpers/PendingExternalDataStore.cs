using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Resto.Front.Api.MineNor.Helpers
{
    /// <summary>
    /// Запись в отложенной очереди записи ExternalData в заказ iiko. Хранится в отдельном
    /// файле.
    /// </summary>
    public sealed class PendingExternalData
    {
        public Guid OrderId { get; set; }
        public ExternalDataHelper.ExternalData Data { get; set; }
        public DateTime SavedAt { get; set; }
    }

    /// <summary>
    /// Файловое хранилище отложенной записи ExternalData, переживающее перезапуск iikoFront.
    /// </summary>
    public sealed class PendingExternalDataStore
    {
        private readonly string path;
        private readonly Action<string> logWarn;
        /// <summary>
        /// Every public call reads and rewrites the whole file under this lock, so concurrent calls
        /// on one instance don't lose updates. Separate instances on the same path are not covered.
        /// </summary>
        private readonly object sync = new object();

        public PendingExternalDataStore(string path, Action<string> logWarn = null)
        {
            this.path = path;
            this.logWarn = logWarn;
        }

        /// <summary>
        /// Replaces any earlier entry for the same order. The saved-at time is the caller's.
        /// </summary>
        public void Save(Guid orderId, ExternalDataHelper.ExternalData data, DateTime savedAt)
        {
            lock (sync)
            {
                var all = ReadAll();
                all[orderId] = new PendingExternalData { OrderId = orderId, Data = data, SavedAt = savedAt };
                WriteAll(all);
            }
        }

        public void Remove(Guid orderId)
        {
            lock (sync)
            {
                var all = ReadAll();
                // The file is rewritten only when an entry was actually removed.
                if (all.Remove(orderId))
                    WriteAll(all);
            }
        }

        public List<PendingExternalData> GetAll()
        {
            lock (sync)
            {
                return ReadAll().Values.ToList();
            }
        }

        private Dictionary<Guid, PendingExternalData> ReadAll()
        {
            // A missing file means an empty queue.
            if (!File.Exists(path))
                return new Dictionary<Guid, PendingExternalData>();

            List<PendingExternalData> list;
            try
            {
                // A file holding JSON null also gives an empty queue.
                list = JsonConvert.DeserializeObject<List<PendingExternalData>>(File.ReadAllText(path))
                       ?? new List<PendingExternalData>();
            }
            catch (JsonException ex)
            {
                // Keep working instead of propagating: move the corrupt file aside for diagnostics
                // and start with an empty queue.
                var backup = path + ".bak";
                // Any earlier .bak is overwritten. Only JSON errors are handled; I/O errors
                // propagate to the caller.
                File.Copy(path, backup, true);
                File.Delete(path);
                logWarn?.Invoke($"Pending external data file is corrupted, moved to {backup}: {ex}");
                return new Dictionary<Guid, PendingExternalData>();
            }

            // Null entries and empty order IDs are dropped. For a duplicated ID, the entry later
            // in the file wins.
            return list.Where(x => x != null && x.OrderId != Guid.Empty)
                       .GroupBy(x => x.OrderId)
                       .ToDictionary(g => g.Key, g => g.Last());
        }

        private void WriteAll(Dictionary<Guid, PendingExternalData> items)
        {
            if (items.Count == 0)
            {
                // Don't leave a stale marker behind once there's nothing pending.
                if (File.Exists(path))
                    File.Delete(path);
                return;
            }

            var tmp = path + ".tmp";
            // The full queue goes to a temp file first, so the state file is only swapped once the
            // new content is complete.
            File.WriteAllText(tmp, JsonConvert.SerializeObject(items.Values.ToList(), Formatting.Indented));
            // File.Replace (unlike File.Move) can overwrite an existing file, so it needs a pre-existing
            // target to swap in; the fallback move is only for the very first write, when the queue
            // file doesn't exist yet. Either way the state file is never left half-written.
            if (File.Exists(path))
                File.Replace(tmp, path, null);
            else
                File.Move(tmp, path);
        }
    }
}
