namespace MibeTec.App.Win.Shared
{
    /// <summary>
    /// Decimal degrees; south and west are negative.
    /// </summary>
    public class GpsCoordinates
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }
}
