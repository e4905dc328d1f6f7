/*
 * Plain holder for the latest internet weather reading, its fetch time and a loading flag.
 */
using SeldeNex.Models.Domains;
using System;

namespace SeldeNex.Services
{
    public class InternetMeteoState
    {
        public MeteoInfo? MeteoInfo { get; set; }
        public DateTime? LastUpdate { get; set; }
        public bool IsLoading { get; set; }
    }
}
