namespace MibeTec.App.Win.Shared
{
    /// <summary>
    /// The tagging service's reply: the data asked for, whether it worked, and why not.
    /// </summary>
    public class ServiceResponse<T>
    {
        public T Data { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
    }
}
