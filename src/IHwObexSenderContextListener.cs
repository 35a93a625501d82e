namespace SynergyBTLibrary
{
    /**
     * Progress of an OBEX send: fileIndex counts from 0, percent is of the current file,
     * speed is in bytes per second and remainTimes the seconds left at that speed.
     */
    public interface IHwObexSenderContextListener
    {
        void NotifyProgress(int fileIndex, int fileCount, int percent, long remainTimes, int speed);
    }
}
