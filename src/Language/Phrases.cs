/*
 * Named identifiers grouped by prefix into error, general and prompt entries, with ERR_NO_PHRASE
 * first at value zero.
 */
namespace CommunicationsClients.Language
{
    public enum Phrases
    {
        ERR_NO_PHRASE,
        error_installservicefailed,
        error_serveroffline,
        error_systemrequirements,
        error_unknown,
        general_help,
        general_next,
        prompt_enteraddress,
    }
}
