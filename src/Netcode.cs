using UnityEngine;
using Mirror;

namespace YAPYAPExpanded
{
}
