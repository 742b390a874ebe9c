namespace melbenex
{
    /// columns of a supervision line, laid out by SprvsUtil's SPRVSCOL_* constants
    enum CDefs
    {
        SPRVS_DATE = SprvsUtil.SPRVSCOL_EVENTSENDTIME,
        SPRVS_GUID = SprvsUtil.SPRVSCOL_CONNECTIONID,
        SPRVS_EVENT_CODE = SprvsUtil.SPRVSCOL_EVENTNAME,
        SPRVS_PID = SprvsUtil.SPRVSCOL_PID_CREATIONDATE,
        SPRVS_EVENT_TYPE = SprvsUtil.SPRVSCOL_EVENTTYPE,
        /// <summary>
        /// The fewest columns a line needs before any of its columns is read.
        /// </summary>
        SPRVS_MAX = SprvsUtil.SPRVSCOL_EMPTY
    }
}
