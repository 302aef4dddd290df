// Stand-in for the game's Level asset (the game is not available here): a level's module lists.
using System.Collections.Generic;
using UnityEngine;

public class Level : ScriptableObject
{
	public List<PrefabRef> StartRooms = new List<PrefabRef>();
	public List<PrefabRef> ModulesNormal1 = new List<PrefabRef>();
	public List<PrefabRef> ModulesNormal2 = new List<PrefabRef>();
	public List<PrefabRef> ModulesNormal3 = new List<PrefabRef>();
	public List<PrefabRef> ModulesPassage1 = new List<PrefabRef>();
	public List<PrefabRef> ModulesPassage2 = new List<PrefabRef>();
	public List<PrefabRef> ModulesPassage3 = new List<PrefabRef>();
	public List<PrefabRef> ModulesDeadEnd1 = new List<PrefabRef>();
	public List<PrefabRef> ModulesDeadEnd2 = new List<PrefabRef>();
	public List<PrefabRef> ModulesDeadEnd3 = new List<PrefabRef>();
	public List<PrefabRef> ModulesExtraction1 = new List<PrefabRef>();
	public List<PrefabRef> ModulesExtraction2 = new List<PrefabRef>();
	public List<PrefabRef> ModulesExtraction3 = new List<PrefabRef>();
	public List<PrefabRef> ModulesMega1 = new List<PrefabRef>();
	public List<PrefabRef> ModulesMega2 = new List<PrefabRef>();
	public List<PrefabRef> ModulesMega3 = new List<PrefabRef>();
	public List<PrefabRef> ModulesSpecial = new List<PrefabRef>();
}
