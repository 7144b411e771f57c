/*
 * Holds two mutable values of one type, First and Second.
 */
namespace Tallavel.Utilities
{
  public class Pair<T>
  {
    public Pair(T first, T second)
    {
      First = first;
      Second = second;
    }

    public T First { get; set; }

    public T Second { get; set; }
  }
}
