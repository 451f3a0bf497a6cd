using MWImporter;
using UnityEngine;

/// <summary>
/// The cockpit sound ids. The ids compiled into this port are the DOS table's; on editions whose
/// PRJ numbers its sounds differently, each id is looked up by its DOS name in the running
/// install's own PRJ.
/// </summary>
public static class SoundIds
{
	// The DOS table's sound names by id; index 0 is unused.
	private static readonly string[] DosNames = new string[]
	{
		null,
		"MECMGUN4", "ALLPOINT", "AQUA001S", "AQUA002S", "AQUA003S", "AQUA004S", "AQUA005F", "AQUA006S", "AQUA00BS", "ATTACKNG",
		"BET1", "BET10", "BET11", "BET11_1", "BET12", "BET13", "BET14", "BET14_1", "BET14_2", "BET15",
		"BET17", "BET18", "BET19", "BET20", "BET21", "BET22", "BET23", "BET24", "BET25", "BET26",
		"BET27", "BET28", "BET29", "BET2_2", "BET3", "BET30", "BET31", "BET32", "BET33", "BET34",
		"BET36", "BET4", "BET40", "BET43", "BET46", "BET47", "BET48", "BET5", "BET52", "BET56",
		"BET57", "BET58", "BET59", "BET6", "BET60", "BET61", "BET62", "BET63", "BET64", "BET64_1",
		"BET65", "BET68", "BET69", "BET7", "BET70", "BET71", "BET72", "BET73", "BET74", "BET75",
		"BET76", "BET77", "BET78", "BET79", "BET8", "BET80", "BET81", "BET9", "BETEL", "BETENGAG",
		"BETER", "BETLAB", "BETLAS", "BETOFF", "BETON", "BETPINCR", "BETWEDGE", "BLON001S", "BLON00BS", "BRON001F",
		"BRON001S", "BRON002F", "BRON002S", "BRON003F", "BRON003S", "BROW001F", "BROW001S", "BROW002S", "BROW003S", "BROW004S",
		"BROW00BS", "CYAN001S", "CYAN002S", "CYAN003S", "CYAN004S", "CYAN005S", "CYAN006F", "CYAN007S", "CYAN00BS", "ELOCKED1",
		"ENEMYFIR", "ERRALARM", "FLEEING", "FUCH001F", "FUCH001S", "FUCH002S", "FUCH00BS", "GENE001F", "GENE001S", "GENE002S",
		"GENE003S", "GENE004S", "GENE005S", "GENE006S", "GENE007S", "GENE008S", "GENE009S", "GENE010S", "GENE011S", "GENE012S",
		"GENE014S", "GENE015S", "GENE016S", "GENE017S", "GENE018S", "GENE019S", "GENE020S", "GENE021S", "GENE022S", "GENE023S",
		"GENEGOAS", "GENEGOBS", "GENEGOCS", "GENEGODS", "GENEGOES", "GENEGOFS", "GENEGOGS", "GENEGOHS", "GENEGOIS", "GENEGOJS",
		"GENEGOKS", "GENEGOLS", "GENEGOMS", "GENEGONS", "GENEGOOS", "GENEGOPS", "GENEGOQS", "GENEGORS", "GENEGOSS", "GENEGOTS",
		"GENEGOUS", "GENEGOVS", "GENEGOWS", "GENEGOXS", "GOLD001S", "GOLD002S", "GOLD003F", "GOLD003S", "GOLD004S", "GOLD00BS",
		"GREE001S", "GREE002F", "GREE002S", "GREE00BS", "GREY001S", "GREY002S", "GREY00BS", "IREDMODE", "JETTISON", "JOINING",
		"KICKCHNK", "MARO001F", "MARO001S", "MARO002S", "MARO003S", "MARO00BS", "MECACAN1", "MECBACXX", "MECBBAAT", "MECBBAOF",
		"MECBBAON", "MECBCCLX", "MECBCMAX", "MECBECOF", "MECBECON", "MECBEJMX", "MECBEJXX", "MECBIMX7", "MECBLASR", "MECBLDC1",
		"MECBMAMA", "MECBMAOF", "MECBMAON", "MECBRSXX", "MECBSOXX", "MECBSYRX", "MECBYHLX", "MECCHIN1", "MECEXPBG", "MECEXPX2",
		"MECEXPX4", "MECFIRE1", "MECFIRE2", "MECFSMED", "MECFSTS2", "MECFSTX2", "MECFSTX3", "MECGAUNR", "MECGCLX1", "MECHUDON",
		"MECHVFT1", "MECJFUEL", "MECJJRXX", "MECLIGHT", "MECMENU1", "MECMGUN1", "MECMISNR", "MECMLASR", "MECMTNHD", "MECMTNSF",
		"MECNAVPT", "MECOMBEP", "MECOVHW1", "MECPLASR", "MECPPCXX", "MECRDWA1", "MECRHPXX", "MECRICX1", "MECRICX2", "MECSEXX1",
		"MECSEXX2", "MECSHTD1", "MECSLASR", "MECSONX1", "MECSONX2", "MECTRDXX", "MECTURX2", "MECWIMP1", "MECWIMP2", "MECWIMP3",
		"MECWIMP4", "MECWIMP5", "MECWPTG1", "MECXLOCK", "MIS2HEAD", "MISLTRCK", "MISSILE", "MLAUNCH1", "NONFOOT", "NONPSTRT",
		"ORAN001S", "ORAN002S", "ORAN00BS", "P2", "P3", "PATROL", "PINK001S", "PINK002S", "PINK00BS", "PLUM001F",
		"PLUM001S", "PLUM002S", "PLUM003S", "PLUM00BS", "PUCE001F", "PUCE001S", "PULSEBIG", "PULSESML", "RED_001S", "RED_00BS",
		"REV2STOP", "RUN2WLK", "RUST001S", "RUST002S", "RUST003S", "RUST004S", "RUST00BS", "SABL001F", "SABL001S", "SABL00BS",
		"SCREAM", "SILV004S", "SILV005S", "SILV007S", "SILV008S", "SILV009F", "SILV00BS", "SMLEXPL1", "SMLEXPL2", "SPLAT",
		"STOP2REV", "STOP2WLK", "TAN_001S", "TAN_002S", "TAN_003S", "TAN_00BS", "TAUP001F", "TAUP001S", "TAUP002F", "TAUP003S",
		"TAUP00BS", "TEAL001F", "TEAL001S", "TEAL002S", "TEAL00BS", "TORSLOOP", "TRIA001S", "TRIA002S", "TRIA003F", "TRIAJFBS",
		"TRIAWCBS", "UMBE001F", "UMBE001S", "UMBE002S", "UMBE003S", "UMBE00BS", "VIEWZOOM", "WALK2RUN", "WEPNBUSY", "WHIT001F",
		"WHIT001S", "WHIT002S", "WHIT003S", "WHIT00BS", "WLK2STOP", "YELL001S", "YELL002S", "YELL00BS", "DROP", "DROP2",
		"FORCEHUM", "HELICPTR", "HPGWEAP", "JETTAXI", "MECARWX2", "MECDRLBZ", "MECELFN1", "MECHUMXX", "MECHVYT1", "MECLTTR1",
		"MECMRAIL", "MECPUMP1", "MECREACT", "NUCPLAN1", "NUCPLAN2", "PNEUMATC", "POLICE", "POLICE1", "POLICE3", "PWRCVTR",
		"SOLARHM1", "SOLARHM2", "TANKGRL1", "WIND", "WIND4", "APAC001S", "APAC002S", "APAC003S", "APAC004S", "APAC005S",
		"APAC006S", "APAC007S", "APAC008S", "APAC009S", "APAC00BS", "APAC010S", "APAC011S", "APAC012S", "APAC013S", "CALI001S",
		"CALI002S", "CALI003S", "CALI004S", "CALI006S", "CALI007S", "CALI008S", "CALI00BS", "COLL00BS", "DOBE00BS", "HUSK00BS",
		"IROQ001S", "IROQ002F", "IROQ00BS", "NAVA001S", "NAVA002F", "NAVA00BS", "OSAG001S", "OSAG002F", "OSAG00BS", "PERS001S",
		"PERS00BS", "SHEP00BS", "SIAM001S", "SIAM00BS", "SIOU001S", "SIOU002F", "SIOU003S", "SIOU00BS", "TABB001S", "TABB00BS",
		"TERR00BS"
	};

	// The PRJ the cached ids were resolved against, and the resolved ids by DOS id (0 = not yet looked up).
	private static PrjFile s_prj;

	private static int[] s_ids;

	/// <summary>A DOS sound name → the played PRJ id; 0 for a name the DOS table lacks.</summary>
	public static int OfName (string p_name)
	{
		// Matching is exact and case-sensitive, so names must be given in the table's upper case.
		// A null name finds the null at index 0 and an unknown name gives -1; both return 0.
		int index = System.Array.IndexOf (DosNames, p_name);

		if (index <= 0)
		{
			return 0;
		}

		return Of (index);
	}

	/// <summary>A DOS sound id → the played PRJ id: unchanged on editions that share the DOS
	/// numbering, else looked up by the DOS name in the running install's PRJ (the DOS id again
	/// when the name is missing).</summary>
	public static int Of (int p_dosId)
	{
		// Editions other than Titanium and BattlePack, outside Mercenaries, play the DOS ids
		// directly, with no lookup or cache.
		if (!GameEditions.IsTitanium (GameFiles.Edition) && GameFiles.Edition != GameEdition.BattlePack && MechWarriorGames.Current != MechWarriorGame.Mercenaries)
		{
			return p_dosId;
		}

		// Ids outside the table, and index 0, pass through unchanged.
		if (p_dosId < 1 || p_dosId >= DosNames.Length || DosNames[p_dosId] == null)
		{
			return p_dosId;
		}

		PrjFile prj = MWArchive.Instance.Prj;

		// With no PRJ yet, the DOS id is returned without caching, so a later call still resolves
		// the name once a PRJ is there.
		if (prj == null)
		{
			return p_dosId;
		}

		// A different PRJ instance restarts the cache, so ids resolved against one PRJ never serve
		// another.
		if (prj != s_prj)
		{
			s_prj = prj;
			s_ids = new int[DosNames.Length];
		}

		if (s_ids[p_dosId] == 0)
		{
			// Resource type 11: the sounds.
			int id = PrjCache.FindResourceIdByName (prj, 11, DosNames[p_dosId]);

			// 0 marks "not looked up", so a failed lookup, or a found id of 0, stores the DOS id
			// instead. Each name is searched at most once per PRJ.
			s_ids[p_dosId] = id > 0 ? id : p_dosId;
		}

		return s_ids[p_dosId];
	}
}
