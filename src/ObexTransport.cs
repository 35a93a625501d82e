namespace SynergyBTLibrary
{
    /**
     * The link an ObexListener listens on.
     */
    public enum ObexTransport
    {
        Bluetooth
    }
}
