namespace Resto.Front.Api.MineNor.Models
{
    /// <summary>
    /// Error code and text returned in message headers.
    /// </summary>
    public class Error
    {
        public int Code { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// Reply body that carries its error in payload.
    /// </summary>
    public class Error<T>
    {
        public T payload { get; set; }
    }
}
