/*
 * A reservation as sent back. The creation time and duration are kept as text, and the tables as
 * one string. It also has the guest count, client, orders and status.
 */
using Newtonsoft.Json;
using Resto.Front.Api.MineNor.Enums;
using System;

namespace Resto.Front.Api.MineNor.Models
{
    public class ReservationResponse
    {
        public Guid Reserve_id { get; set; }

        public string CreatedAt { get; set; }

        public ReservationType Type { get; set; }

        public string Table_id_list { get; set; }

        public int Guest_count { get; set; }

        public string Duration { get; set; }

        public string Comment { get; set; }

        public Client Client { get; set; }

        public Order[] Orders { get; set; }

        /// <summary>
        /// BanquetReservationResponse hides this status with its own enum.
        /// </summary>
        public ReservStatusCode Status_code { get; set; }
    }
}
