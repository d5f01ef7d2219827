/*
 * An empty class with a parameterless constructor that does nothing.
 */
namespace IxmeZo.Mseries.QtCreator
{
    public class TestClass
    {
        public TestClass()
        {
        }
    }
}
