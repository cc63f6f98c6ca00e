/*
 * COM-visible session values; member order fixes the numbers COM clients see.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MELTANO.ComLibrary
{
  [ComVisible(true)]
  [Guid("DA322750-702D-498A-A6CE-9B79ED9EBF1F")]
  public enum SessionsEnum
  {
    pre,
    normal,
    post
  }
}
