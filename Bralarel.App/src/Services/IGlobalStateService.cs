/*
 * Names the interface GlobalStateService implements; it declares no members of its own.
 */
namespace Bralarel.App.Services;

internal interface IGlobalStateService;
