using LanreNor;

namespace Dalvonia
{
    /// <summary>
    /// The activation states and outcomes ActivationManager reports to its caller through _actionComplete/_actionError
    /// (cast to DalvoniaErrorCodes: numbered above every server and client error code so none is mistaken for another;
    /// the outcomes of a good activation are the codes its caller, InvisibleActivation, takes as success: the server URL
    /// set, the machine activated with a policy (its backup starts) or without one (its data selection is to come)).
    /// </summary>
    public enum NotificationErrorCodes
    {
        ERROR_ACTIVATED = 5000,
        ERROR_ACTIVATION_SUCCESS = (int)DalvoniaErrorCodes.MACHINE_ACTIVATED_SUCCESFULLY_AND_START_BACKUP,
        ERROR_USER_NOT_ACTIVATED = (int)DalvoniaErrorCodes.MACHINE_ACTIVATED_SUCCESFULLY,
        ERROR_USER_ACTIVATED_DATA_NOT_SELECTED = 5003,
        ERROR_NOT_LOGGEDIN,
        ERROR_ALREADY_LOGGEDIN,
        ERROR_URL_SET_SUCCESS = (int)DalvoniaErrorCodes.GENERAL_SUCCESS,
        ERROR_URL_SET_FROM_IP_SUCCESS = 5007,
        ERROR_BLOCKED_USER,
        ERROR_COMPUTERS_LIMIT_EXCEEDED,
        ERROR_COMPUTERS_DATA_LIMIT_EXCEEDED,
        ERROR_COMPUTERS_COMP_LIMIT_EXCEEDED,
        ERROR_SHOW_ENCRYPTION_PASSWORD
    }

    /// <summary>
    /// The online-settings error ActivationManager reports when the account or server settings it needs are missing.
    /// </summary>
    public enum OnlineErrorCodes
    {
        ERROR_INVALID_ONLINE_SETTINGS = 5100
    }
}
