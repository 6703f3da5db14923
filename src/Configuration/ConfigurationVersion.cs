/*
 * Identifies a configuration version by its integer id. Because it is a record, two versions with
 * equal ids compare equal.
 */
namespace FendaVia.Em2s.Configuration
{
    public record ConfigurationVersion(int Id);
}
