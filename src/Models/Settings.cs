/*
 * A stored settings record for an organization and terminal. It holds the raw settings text, a
 * key, timestamps and a status. It is separate from the Properties.Settings class.
 */
using System;

namespace Resto.Front.Api.MineNor.Models
{
    public class Settings
    {
        public Guid id { get; set; }

        public string organization_id { get; set; }

        public string terminal_id { get; set; }

        public string settings_data { get; set; }

        public string api_key { get; set; }

        public DateTime? created_at { get; set; }

        public DateTime? updated_at { get; set; }

        public string status { get; set; }
    }
}
