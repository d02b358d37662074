/*
 * The integer values of these members act as Feature's JSON type discriminators.
 */
namespace Velvimex.Licensing.TestClient.Models;

internal enum FeatureType
{
    Feature,
    Version,
    Integer,
    Float,
    String,
    DateTime
}
