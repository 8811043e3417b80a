/*
 * Echoes the request body back as the response text.
 */
using Veldavio;

internal class Meta : VeldavioHandler {
    public void Hello() {
        Response.Write(Request.Body);
    }
}
