namespace ajaxLib
{
    public interface IResponseInstruction
    {
        /// <summary>
        /// Reply kind sent to the browser, read together with contents.
        /// </summary>
        string response_type { get; set; }
        //the content of the message we are sending back...
        string contents { get; set; }

    }
}
