/*
 * Describes a footprint of map cells around an anchor cell: minus holds the reach toward negative
 * x, y and z and plus the reach toward positive, so x runs from -MinusX to PlusX-1 and each axis
 * length is the sum of both offsets. The constructor and Init classify the box into type. The
 * distance methods use type to choose between one comparison, a vertical column or a scan of every
 * cell, and keep the smallest result. GetTurnBox uses GetTurnDir to pick a facing and returns the
 * box rotated from its north layout to that facing.
 */
using UnityEngine;

using Type = RogueLive.MapNodeBox.Type;

namespace RogueLive {
	[System.Serializable]
	public class MapNodeBox {
		//位置
		[SerializeField] MapPosition minus = default(MapPosition);
		[SerializeField] MapPosition plus = default(MapPosition);

		public MapNodeBox(MapPosition minus, MapPosition plus){
			this.minus = minus;
			this.plus = plus;
			type = BoxType();
		}

		/// <summary>
		/// Unity does not serialize properties, so after deserialization this holds SingleBox, the
		/// enum's first value, until Init is called.
		/// </summary>
		public Type type { get; private set; }

		//初期化処理.
		public void Init(){
			type = BoxType();
		}

		//正しい値かどうか.
		public bool Valid(){
			// MinusY must be zero, so the box starts at anchor height and grows upward; every plus
			// offset must be positive so each axis has at least one cell.
			return 0 <= MinusX && 0 == MinusY && 0 <= MinusZ && 0 < PlusX && 0 < PlusY && 0 < PlusZ;
		}
		public bool IsSquare(){
			return XLength == ZLength;
		}

		public MapPosition Minus{
			get{ return minus; }
		}
		public MapPosition Plus{
			get{ return plus; }
		}
		public int MinusX{
			get{ return minus.x; }
		}
		public int MinusY{
			get{ return minus.y; }
		}
		public int MinusZ{
			get{ return minus.z; }
		}
		public int PlusX{
			get{ return plus.x; }
		}
		public int PlusY{
			get{ return plus.y; }
		}
		public int PlusZ{
			get{ return plus.z; }
		}
		public int XLength{
			get{ return PlusX + MinusX; }
		}
		public int YLength{
			get{ return PlusY + MinusY; }
		}
		public int ZLength{
			get{ return PlusZ + MinusZ; }
		}

		//距離.
		public int GetDistance(MapPosition myPos, MapPosition otherPos, MapNodeBox otherBox){
			// Each of this box's cells is passed to otherBox's two-position overload, which scans
			// its own cells, so the result is the minimum over all cell pairs. For example, a
			// 2x1x2 box against a 3x1x1 box makes 4 × 3 = 12 checks.
			var dis = int.MaxValue;
			switch (type) {
			case Type.SingleBox:
				dis = Mathf.Min(dis, otherBox.GetDistance(otherPos, myPos));
				break;
			case Type.SingleWidth:
				// A SingleWidth box is one cell in x and z, so only heights 0 to PlusY-1 are
				// visited.
				for (int h = -MinusY; h < PlusY; h++) {
					dis = Mathf.Min(dis, otherBox.GetDistance(otherPos, myPos.GetMovedPos(0, h, 0)));
				}
				break;
			default:
				for (int h = -MinusY; h < PlusY; h++) {
					for (int z = -MinusZ; z < PlusZ; z++) {
						for (int x = -MinusX; x < PlusX; x++) {
							dis = Mathf.Min(dis, otherBox.GetDistance(otherPos, myPos.GetMovedPos(x, h, z)));
						}
					}
				}
				break;
			}
			return dis;
		}

		//距離.
		public int GetDistance(MapPosition myPos, MapPosition otherPos){
			var dis = int.MaxValue;
			switch (type) {
			case Type.SingleBox:
				dis = Mathf.Min(dis, otherPos.GetDistance(myPos));
				break;
			case Type.SingleWidth:
				for (int h = -MinusY; h < PlusY; h++) {
					dis = Mathf.Min(dis, otherPos.GetDistance(myPos.GetMovedPos(0, h, 0)));
				}
				break;
			default:
				for (int h = -MinusY; h < PlusY; h++) {
					for (int z = -MinusZ; z < PlusZ; z++) {
						for (int x = -MinusX; x < PlusX; x++) {
							dis = Mathf.Min(dis, otherPos.GetDistance(myPos.GetMovedPos(x, h, z)));
						}
					}
				}
				break;
			}
			return dis;
		}
		public int GetDistance(MapPosition myPos, MapPosition otherPos, float heightCoef){
			// This is the same scan as the overload above, with heightCoef passed on to
			// MapPosition's distance.
			var dis = int.MaxValue;
			switch (type) {
			case Type.SingleBox:
				dis = Mathf.Min(dis, otherPos.GetDistance(myPos, heightCoef));
				break;
			case Type.SingleWidth:
				for (int h = -MinusY; h < PlusY; h++) {
					dis = Mathf.Min(dis, otherPos.GetDistance(myPos.GetMovedPos(0, h, 0), heightCoef));
				}
				break;
			default:
				for (int h = -MinusY; h < PlusY; h++) {
					for (int z = -MinusZ; z < PlusZ; z++) {
						for (int x = -MinusX; x < PlusX; x++) {
							dis = Mathf.Min(dis, otherPos.GetDistance(myPos.GetMovedPos(x, h, z), heightCoef));
						}
					}
				}
				break;
			}
			return dis;
		}

		//ボックスのそれぞれの方向に来た時の、出ていく方向.
		public MapDirection.Type GetTurnDir(MapDirection.Type dir){
			MapDirection.Type type;
			// A box narrower in x snaps diagonal entries to North or South. Square boxes fall into
			// the else branch and snap to East or West.
			if (XLength < ZLength) {
				//横幅が短い.
				switch (dir) {
					//北と北東と北西は、北以外は転送しない.
				case MapDirection.Type.North:
				case MapDirection.Type.Northeast:
				case MapDirection.Type.Northwest:
					type = MapDirection.Type.North;
					break;
					//南と南西と南東は、南以外転送しない.
				case MapDirection.Type.South:
				case MapDirection.Type.Southeast:
				case MapDirection.Type.Southwest:
					type = MapDirection.Type.South;
					break;
					//東、西は、転送しない、そのままbreak.
				case MapDirection.Type.East:
				case MapDirection.Type.West:
					type = dir;
					break;
				default:
					type = MapDirection.Type.None;
					break;
				}
			}
			else {
				//縦幅が短い.
				switch (dir) {
					//東と北東と南東は、東以外転送しない.
				case MapDirection.Type.East:
				case MapDirection.Type.Northeast:
				case MapDirection.Type.Southeast:
					type = MapDirection.Type.East;
					break;
					//南西と北西は、西以外転送しない.
				case MapDirection.Type.West:
				case MapDirection.Type.Southwest:
				case MapDirection.Type.Northwest:
					type = MapDirection.Type.West;
					break;
				case MapDirection.Type.North:
				case MapDirection.Type.South:
					type = dir;
					break;
				default:
					type = MapDirection.Type.None;
					break;
				}
			}
			return type;
		}
		public MapNodeBox GetTurnBox(MapDirection.Type dir){
			// Single-cell-footprint boxes look the same from every side, so they are returned
			// unchanged; a direction that GetTurnDir maps to None yields null.
			if (type != Type.Other) { return this; }
			switch (GetTurnDir(dir)) {
			case MapDirection.Type.North:
				return this;
			case MapDirection.Type.South:
				return GetNorthToSouth();
			case MapDirection.Type.East:
				return GetNorthToEast();
			case MapDirection.Type.West:
				return GetNorthToWest();
			default:
				return null;
			}
		}
		//北から西にする.
		MapNodeBox GetNorthToWest(){
			// Square boxes are returned unrotated.
			if (XLength == ZLength) { return this; }
			// The x and z offsets swap, so XLength and ZLength trade values. The -1/+1 shifts keep
			// each length the same.
			var min = new MapPosition(PlusZ - 1, MinusY, MinusX);
			var max = new MapPosition(MinusZ + 1, PlusY, PlusX);
			return new MapNodeBox(min, max);
		}
		//北から東にする.
		MapNodeBox GetNorthToEast(){
			if (XLength == ZLength) { return this; }
			var min = new MapPosition(MinusZ, MinusY, PlusX - 1);
			var max = new MapPosition(PlusZ, PlusY, MinusX + 1);
			return new MapNodeBox(min, max);
		}
		//北から南にする.
		MapNodeBox GetNorthToSouth(){
			if (XLength == ZLength) { return this; }
			// This mirrors x and z. For example, x cells 0..1 (MinusX 0, PlusX 2) become minus 1
			// and plus 1, which gives cells -1..0.
			var min = new MapPosition(PlusX - 1, MinusY, PlusZ - 1);
			var max = new MapPosition(MinusX + 1, PlusY, MinusZ + 1);
			return new MapNodeBox(min, max);
		}

		Type BoxType(){
			//横軸が１持つなら、シングルボックス.
			if (XLength == 1 && ZLength == 1) {
				//縦幅も１持つなら、シングルボックス.
				if (YLength == 1) {
					return Type.SingleBox;
				}
				//でなければ、縦幅よりの、シングルボックス.
				else {
					return Type.SingleWidth;
				}
			}
			return Type.Other;
		}

		public override string ToString(){
			string str = string.Empty;
			// Draws a top view, with rows from the highest z down and ■ at the anchor. For
			// example, minus (1,0,0) and plus (2,1,1) gives "□■□".
			for (var z = PlusZ-1; -MinusZ <= z; z--) {
				for (var x = -MinusX; x < PlusX; x++) {
					if (x == 0 && z == 0) {
						str += "■";
					} else {
						str += "□";
					}
				}
				str += "\n";
			}
			return str;
		}

		public enum Type {
			SingleBox,
			SingleWidth,
			Other,
		}
	}
}
