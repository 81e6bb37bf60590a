namespace DNAService
{
    /// <summary>
    /// Flag values are single bits, so they can be combined with bitwise OR.
    /// </summary>
    public enum U2fhInitFlags
    {
        U2FH_DEBUG = (1 << 0)    /* Enable debug/trace output. */
    }

    /* Command flags to u2fh_sendrecv(). */
    public enum U2fhCmdFlags
    {
        U2FH_REQUEST_USER_PRESENCE = (1 << 0)
    }

    /* Return codes.  All libu2f-host functions return a negative value
       on error, or U2FH_OK on success. */
    public enum U2fhRc  /* Return code */
    {
        /// <summary>
        /// Only U2FH_OK is zero and every error is negative, so any result below zero means
        /// failure.
        /// </summary>
        U2FH_OK = 0,
        U2FH_MEMORY_ERROR = -1,
        U2FH_TRANSPORT_ERROR = -2,
        U2FH_JSON_ERROR = -3,
        U2FH_BASE64_ERROR = -4,
        U2FH_NO_U2F_DEVICE = -5,
        U2FH_AUTHENTICATOR_ERROR = -6,
        U2FH_TIMEOUT_ERROR = -7,
        U2FH_SIZE_ERROR = -8
    }
}
