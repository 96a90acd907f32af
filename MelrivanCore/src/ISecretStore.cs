/*
 * Gets and sets named secret strings; Get may return null.
 */
namespace Melrivan.Core;

public interface ISecretStore
{
    string? Get(string name);
    void Set(string name, string value);
}
