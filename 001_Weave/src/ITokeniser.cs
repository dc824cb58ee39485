/*
 * Declares a tokeniser contract that inserts a Link as a token.
 */
using Weave.Controls;

public interface ITokeniser
{
    void InsertToken(Link link);
}
