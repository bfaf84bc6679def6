/*
 * Declares an internal class with no members beyond a public parameterless constructor.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;

namespace VelneRo.Core.DataBases;

internal class Config
{
    public Config() { }
}
