namespace melbenex
{
    /// columns of a supervision line, laid out by BrimeRoUtil's SPRVSCOL_* constants
    enum CDefs
    {
        SPRVS_DATE = BrimeRoUtil.SPRVSCOL_EVENTSENDTIME,
        SPRVS_GUID = BrimeRoUtil.SPRVSCOL_CONNECTIONID,
        SPRVS_EVENT_CODE = BrimeRoUtil.SPRVSCOL_EVENTNAME,
        SPRVS_PID = BrimeRoUtil.SPRVSCOL_PID_CREATIONDATE,
        SPRVS_EVENT_TYPE = BrimeRoUtil.SPRVSCOL_EVENTTYPE,
        SPRVS_MAX = BrimeRoUtil.SPRVSCOL_EMPTY
    }
}
