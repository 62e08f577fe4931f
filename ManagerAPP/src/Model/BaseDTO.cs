/*
 * Plain data shape with an integer status, integer error code and message.
 */
namespace ManagerAPP
{
public class BaseDTO
  {
    public int status {get;set;}
    public int xapiError {get;set;}
    public string message {get;set;}
  }
}
