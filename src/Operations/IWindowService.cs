
/*
 * Declares window creation and display as two separate operations.
 */
namespace Manager.Operations
{
    internal interface IWindowService
    {
         void CreateWindow();
         void ShowWindow();
    }
}
