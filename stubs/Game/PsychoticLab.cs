// Stand-in for the host game: its character models (namespace PsychoticLab).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PsychoticLab
{
    public class CharacterCustomizer : MonoBehaviour { }
}
