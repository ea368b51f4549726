/*
 * Four log severities, numbered 0 to 3 in the order listed.
 */
namespace Valdavik {
  internal enum LogLevel {
    info = 0,
    warn = 1,
    error = 2,
    notify = 3,
  }
}
