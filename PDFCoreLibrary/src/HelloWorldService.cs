/*
 * Returns a fixed greeting string; it holds no state and takes no input.
 */
namespace PDFCoreLibrary
{
    public class HelloWorldService
    {
        public string GetHelloWorld()
        {
            return "Hello World from DLL!";
        }
    }
}
