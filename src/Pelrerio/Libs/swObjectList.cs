/*
 * A plain growable list of objects, used for the toy list, question lists and polygraph data.
 */
using System.Collections.Generic;

namespace Pelrerio.Libs
{
    public class swObjectList<T> : List<T>
    {
    }
}
