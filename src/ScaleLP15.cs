namespace PelbeTec
{
    /// <summary>
    /// LP scales with firmware 1.5 take the same command set as 1.6.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class ScaleLP15 : ScaleLP16
    {
    }
}
