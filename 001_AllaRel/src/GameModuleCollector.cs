/*
 * Declares a public static class in the AllaRel namespace with no members.
 */
namespace AllaRel;

public static class GameModuleCollector
{
}
