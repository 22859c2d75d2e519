/*
 * Abstracts the SMB connect and cancel calls, each returning an int.
 */
namespace WelvaTo.Core.IO;

public interface INativeSmb
{
    int Connect(string uncRoot, string password, string user);

    int Cancel(string uncPath, bool force);
}
