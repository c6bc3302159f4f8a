/*
 * Action chosen on window close: Ask, Exit, or Tray; Ask is zero.
 */
namespace PelleNor.Services;

public enum WindowCloseBehavior
{
    Ask = 0,
    Exit = 1,
    Tray = 2,
}
