// Stand-in for HomeSeerShared.Util (not served by any package registry): a list that disposes
// its items when it is disposed.
using System;
using System.Collections.Generic;

namespace HomeSeerShared.Util
{
    public class DisposableList<T> : List<T>, IDisposable where T : IDisposable
    {
        public void Dispose()
        {
            foreach (var item in this)
                item?.Dispose();
            Clear();
        }
    }
}
