/*
 * An empty manager that adds no members or behaviour to Manager.
 */
using NeonPlay;

namespace Template
{
    public sealed class TemplateGameManager : Manager
    {
    }
}
