/*
 * Renders a chosen set of scene nodes on the CPU into supersampled buffers, then writes
 * silhouette, edge, depth, normal, id and base-colour images and returns a JSON summary. The
 * constructor reads a flat integer record array into per-node colour tables, reads the camera axes
 * and position, allocates the buffers, and collects matching nodes by walking the scene tree. Step
 * evaluates those nodes in time-bounded slices, moves their vertices into camera space and sends
 * each face through near-plane clipping (Tri) and barycentric filling (Raster) into one shared
 * z-buffer. EncodeNow must run only after every node is stepped. Rasterize chains these calls
 * synchronously, while StartEncode runs the encoding on a background thread.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using Autodesk.Max;

/// Rasteriseur de silhouette et zbuffer a la CPU, dans le process 3ds Max.
/// On lit directement les mailles natives (IMesh + IFace), on applique le
/// world TM, on projette avec la camera et on rasterise dans un zbuffer float.
public class GeoRasterizer
{
	/// <summary>
	/// Both flags are static, so the memory-layout check runs once per process and its outcome
	/// applies to every later mesh in every instance.
	/// </summary>
	static bool faceLayoutChecked, faceLayoutOk;

	Stopwatch sw;

	/// <summary>
	/// W and H are the supersampled buffer size and w and h the output image size; for example
	/// w=640 and ssaa=2 give W=1280.
	/// </summary>
	int W, H, w, h, ssaa;
	string outPrefix;

	// objets demandes, par handle de noeud
	Dictionary<uint, Obj> objs;

	/// <summary>
	/// Camera axes r, u, b and position p come from cam[0..11]; visible points end up with a
	/// negative coordinate along b, which Tri turns into a positive depth.
	/// </summary>
	double rx, ry, rz, ux, uy, uz, bx, by, bz, px, py, pz;
	/// <summary>
	/// focal is in pixels of the supersampled buffer, and cx0, cy0 is the projection centre
	/// including the vertical shift.
	/// </summary>
	double fov, shift, znear, focal, cx0, cy0;
	// far plane en unites scene : les facettes derriere lui sont ignorees.
	static double zfarS;

	// tampons de sortie (plats)
	float[] zbuf;
	int[] oid;     // index objet dessine + 1, 0 = rien
	/// <summary>
	/// Three bytes per supersampled pixel: the base colour, the normal mapped to 0..255, and the
	/// node's pick colour.
	/// </summary>
	byte[] alb, nor, idc;

	int time;
	IClass_ID triId;
	/// <summary>
	/// These counters only feed the JSON summary.
	/// </summary>
	long trisIn, trisDrawn;
	int drawnObjs, noMesh, errors;
	string firstError = "";

	// mode asynchrone : Step() rend la main a l'appelant entre deux tranches,
	// StartEncode() encode sur un thread d'arriere-plan.
	public volatile bool Cancel;
	/// <summary>
	/// Only the StartEncode thread sets Done, after Result or Error has been assigned.
	/// </summary>
	public volatile bool Done;
	public string Result = "", Error = "";
	// position dans la liste des noeuds
	public int NodesTotal { get { return nodes.Count; } }
	public int NodesDone { get { return nodePos; } }

	// ids des noeuds effectivement dessines
	List<int> drawnHandles = new List<int>();
	/// <summary>
	/// Filled by EncodeNow; entry i belongs to the oid value i+1, because drawnObjs and
	/// drawnHandles grow together.
	/// </summary>
	public int[] DrawnHandles = new int[0];
	// occurrences de pixel de chaque noeud dessine, par ordre de DrawnHandles.
	public int[] DrawnPixels = new int[0];

	/// <summary>
	/// The large budget lets each Step run to the end; the loop stops when Step returns 0, either
	/// when no nodes remain or when Cancel is set.
	/// </summary>
	public static string Rasterize(int[] recs, double[] cam, int w, int h, int ssaa, string outPrefix, double[] opts)
	{
		GeoRasterizer b = new GeoRasterizer(recs, cam, w, h, ssaa, outPrefix);
		while (b.Step(1000000) > 0) { }
		return b.EncodeNow();
	}

	/// <summary>
	/// Each record is 9 ints (handle, pick RGB, default RGB, stride, table count n) followed by n
	/// entries of 4 ints (material id and RGB); one node with two entries takes 17 ints.
	/// </summary>
	public GeoRasterizer(int[] recs, double[] cam, int w_, int h_, int ssaa_, string outPrefix_)
	{
		sw = Stopwatch.StartNew();
		w = w_; h = h_; ssaa = ssaa_; outPrefix = outPrefix_;
		W = w * ssaa; H = h * ssaa;

		// --- objets et tables de couleurs ---
		objs = new Dictionary<uint, Obj>();
		int p = 0;
		while (p < recs.Length)
		{
			Obj o = new Obj();
			o.Handle = recs[p]; o.PickR = recs[p + 1]; o.PickG = recs[p + 2]; o.PickB = recs[p + 3];
			o.DefaultR = recs[p + 4]; o.DefaultG = recs[p + 5]; o.DefaultB = recs[p + 6];
			// A stride of zero or less becomes 1, so every face is visited.
			o.Stride = Math.Max(1, recs[p + 7]);
			int n = recs[p + 8];
			p += 9;
			o.TabId = new int[n]; o.TabR = new int[n]; o.TabG = new int[n]; o.TabB = new int[n];
			for (int k = 0; k < n; k++)
			{
				o.TabId[k] = recs[p]; o.TabR[k] = recs[p + 1]; o.TabG[k] = recs[p + 2]; o.TabB[k] = recs[p + 3];
				p += 4;
			}
			// A handle that appears twice keeps only its last record.
			objs[(uint)o.Handle] = o;
		}

		// --- camera ---
		rx = cam[0]; ry = cam[1]; rz = cam[2];
		ux = cam[3]; uy = cam[4]; uz = cam[5];
		bx = cam[6]; by = cam[7]; bz = cam[8];
		px = cam[9]; py = cam[10]; pz = cam[11];
		fov = cam[12]; shift = cam[13];
		// When the near distance is zero or negative, 1 scene unit is used instead.
		znear = cam[14] > 0 ? cam[14] : 1.0;
		// far plane en unites scene ; 0 = desactive.
		zfarS = cam.Length > 15 && cam[15] > znear ? cam[15] : 0.0;
		// fov is a horizontal angle in radians; W=1280 and fov=π/2 give tan(π/4)=1 and focal=640.
		focal = W * 0.5 / Math.Tan(fov * 0.5);

		// x = W/2 + focal*x_cam/d ; y = H/2 + shift*H - focal*y_cam/d
		cx0 = W * 0.5;
		// shift is a fraction of the height; H=720 and shift=0.1 give cy0=360+72=432.
		cy0 = H * 0.5 + shift * H;

		// --- tampons ---
		zbuf = new float[W * H];
		// float.MaxValue marks an empty sample; EncodeNow leaves these out of the depth range.
		for (int i = 0; i < zbuf.Length; i++) zbuf[i] = float.MaxValue;
		oid = new int[W * H];
		alb = new byte[W * H * 3];
		nor = new byte[W * H * 3];
		idc = new byte[W * H * 3];

		// --- collecte des noeuds demandes ---
		IGlobal g = GlobalInterface.Instance;
		IInterface14 core = g.COREInterface14;
		// The time is taken once here, so every node is evaluated at the same frame, even across
		// several Step calls.
		time = core.Time;
		triId = g.TriObjectClassID;
		nodes = new List<IINode>();
		// Depth-first walk with an explicit stack; the root node itself is also tested against the
		// requested handles.
		Stack<IINode> st = new Stack<IINode>();
		st.Push(core.RootNode);
		while (st.Count > 0)
		{
			IINode n = st.Pop();
			int nc = n.NumberOfChildren;
			for (int k = 0; k < nc; k++) st.Push(n.GetChildNode(k));
			if (objs.ContainsKey(n.Handle)) nodes.Add(n);
		}
	}

	List<IINode> nodes;
	int nodePos;

	// Step, borne en temps, rend la main a l'appelant.
	// Retourne le nombre de noeuds restant a evaluer ; EncodeNow est a appeler
	// apres un passage complet.
	public int Step(int budgetMs)
	{
		// The budget is checked only before each node, so one heavy mesh can go past it; with a
		// budget of zero or less no node is processed.
		Stopwatch s = Stopwatch.StartNew();
		while (nodePos < nodes.Count && !Cancel && s.ElapsedMilliseconds < budgetMs)
		{
			// nodePos moves forward before evaluation, so a node that throws is counted once in
			// errors and is not retried.
			IINode n = nodes[nodePos++]; Obj o = objs[n.Handle];
			IObject obj = null; ITriObject tri = null;
			try
			{
				IObjectState os = n.EvalWorldState(time, true);
				obj = os.Obj;
				// A continue inside the try still runs the finally block, which frees any
				// converted copy.
				if (obj == null || obj.CanConvertToType(triId) == 0) { noMesh++; continue; }
				tri = obj.ConvertToType(time, triId) as ITriObject;
				if (tri == null) { noMesh++; continue; }
				IMesh m = tri.Mesh;
				int nv = m.NumVerts, nf = m.NumFaces;
				if (nv == 0 || nf == 0) { noMesh++; continue; }

				// Rows 0 to 2 are the object axes and row 3 the translation; a point is multiplied
				// as a row vector in the loop below.
				IMatrix3 tm = n.GetObjTMAfterWSM(time, null);
				IPoint3 tx = tm.GetRow(0), ty = tm.GetRow(1), tz = tm.GetRow(2), tw = tm.GetRow(3);
				double txx = tx.X, txy = tx.Y, txz = tx.Z, tyx = ty.X, tyy = ty.Y, tyz = ty.Z,
				       tzx = tz.X, tzy = tz.Y, tzz = tz.Z, two = tw.X, twy = tw.Y, twz = tw.Z;

				// --- acces memoire direct ---
				// Les tableaux natifs de sommets et de faces sont copies en bloc ; leur
				// disposition est verifiee une fois sur les 50 premieres faces.
				float[] vert = new float[nv * 3];
				// Vertices are copied as 3 floats each, straight from the native vertex array.
				Marshal.Copy(m.GetVertPtr(0).NativePointer, vert, 0, nv * 3);
				int[] face = new int[nf * 5];
				// Each face is read as 5 ints: three vertex indices, then two more words, and the
				// material id sits in the upper 16 bits of the fifth.
				Marshal.Copy(m.GetFacePtr(0).NativePointer, face, 0, nf * 5);
				// The check compares up to the first 50 faces (vertex indices and material id) and
				// vertex 0, through the API, with the raw copies.
				if (!faceLayoutChecked)
				{
					faceLayoutOk = true;
					for (int k = 0; k < Math.Min(nf, 50); k++)
					{
						IFace f = m.GetFace(k);
						if ((int)f.GetVert(0) != face[k * 5] || (int)f.GetVert(1) != face[k * 5 + 1] ||
						    (int)f.GetVert(2) != face[k * 5 + 2] || f.MatID != ((face[k * 5 + 4] >> 16) & 0xffff))
						{ faceLayoutOk = false; break; }
					}
					IPoint3 v0 = m.GetVert(0);
					if (Math.Abs(v0.X - vert[0]) > 0.0001 || Math.Abs(v0.Y - vert[1]) > 0.0001 || Math.Abs(v0.Z - vert[2]) > 0.0001)
						faceLayoutOk = false;
					// The flag is set even after a failed check, so every later mesh throws at
					// once without checking again.
					faceLayoutChecked = true;
				}
				// une disposition non reconnue leve une exception, comptee dans errors.
				if (!faceLayoutOk) throw new Exception("mesh memory layout differs from the expected one (slow path not enabled)");

				// sommets projetes dans le repere camera
				double[] px_ = new double[nv], py_ = new double[nv], pz_ = new double[nv];
				for (int k = 0; k < nv; k++)
				{
					double lx = vert[k * 3], ly = vert[k * 3 + 1], lz = vert[k * 3 + 2];
					// World position relative to the camera, ready to be projected onto the camera
					// axes.
					double wx = lx * txx + ly * tyx + lz * tzx + two - this.px;
					double wy = lx * txy + ly * tyy + lz * tzy + twy - this.py;
					double wz = lx * txz + ly * tyz + lz * tzz + twz - this.pz;
					px_[k] = wx * rx + wy * ry + wz * rz;
					py_[k] = wx * ux + wy * uy + wz * uz;
					pz_[k] = wx * bx + wy * by + wz * bz;
				}

				// trisIn counts every face, including those that the stride skips.
				trisIn += nf;
				bool drewAny = false;

				// With Stride=3 and nf=10, only faces 0, 3, 6 and 9 are drawn.
				for (int k = 0; k < nf; k += o.Stride)
				{
					int o_ = k * 5;
					int a = face[o_ + 0], b = face[o_ + 1], c = face[o_ + 2];
					// Faces whose indices fall outside the vertex array are skipped.
					if (a >= nv || b >= nv || c >= nv || a < 0 || b < 0 || c < 0) continue;
					// The raw id is shifted to start at 1, so a raw value of 0 looks up table id
					// 1.
					int mat = ((face[o_ + 4] >> 16) & 0xffff) + 1;

					int ar, ag, ab;
					Lookup(o, mat, out ar, out ag, out ab);

					// normale + orientation vers la camera (back-face -> vers nous)
					double e1x = px_[b] - px_[a], e1y = py_[b] - py_[a], e1z = pz_[b] - pz_[a];
					double e2x = px_[c] - px_[a], e2y = py_[c] - py_[a], e2z = pz_[c] - pz_[a];
					// Cross product of two edges gives the face normal in camera space.
					double nx = e1y * e2z - e1z * e2y, ny = e1z * e2x - e1x * e2z, nz = e1x * e2y - e1y * e2x;
					double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
					// Degenerate faces are skipped and are not counted in trisDrawn.
					if (len < 1e-12) continue;
					nx /= len; ny /= len; nz /= len;
					// le point de vue est l'origine : vecteur vue = -centre
					double cxx = (px_[a] + px_[b] + px_[c]) / 3.0, cyy = (py_[a] + py_[b] + py_[c]) / 3.0, czz = (pz_[a] + pz_[b] + pz_[c]) / 3.0;
					// The normal is flipped to face the viewer, so back faces shade like front
					// faces.
					if (nx * -cxx + ny * -cyy + nz * -czz < 0) { nx = -nx; ny = -ny; nz = -nz; }
					// Maps a component from [-1,1] to [0,255]; for example 0 gives 127.
					byte nR = (byte)Math.Max(0, Math.Min(255, (nx * 0.5 + 0.5) * 255));
					byte nG = (byte)Math.Max(0, Math.Min(255, (ny * 0.5 + 0.5) * 255));
					byte nB = (byte)Math.Max(0, Math.Min(255, (nz * 0.5 + 0.5) * 255));

					// drawnObjs+1 is a provisional id; if no pixel wins the depth test, the next
					// node reuses it.
					if (Tri(px_[a], py_[a], pz_[a], px_[b], py_[b], pz_[b], px_[c], py_[c], pz_[c],
						znear, focal, cx0, cy0, W, H, zbuf, oid, alb, nor, idc,
						drawnObjs + 1, o, ar, ag, ab, nR, nG, nB))
						drewAny = true;
					// Counts faces sent to Tri, whether or not they won any pixel.
					trisDrawn++;
				}
				if (drewAny) { drawnObjs++; drawnHandles.Add((int)n.Handle); }
			}
			catch (Exception ex) { errors++; if (firstError.Length == 0) firstError = ex.Message; }
			// A converted copy belongs to the caller and is deleted here; the evaluated object stays.
			finally { if (tri != null && tri.NativePointer != obj.NativePointer) tri.DeleteMe(); }
		}
		// A cancelled run reports 0 so that polling loops stop.
		if (!Cancel) return nodes.Count - nodePos;
		return 0;
	}

	// encodage sur un thread d'arriere-plan ; Done passe a vrai a la fin.
	public void StartEncode()
	{
		// EncodeNow runs here; an exception goes to Error instead of Result, and Done is set
		// either way.
		worker = new System.Threading.Thread(delegate() {
			try { Result = EncodeNow(); } catch (Exception ex) { Error = ex.Message; }
			Done = true;
		});
		worker.IsBackground = true;
		// Background and lower priority, so the host can exit and stays responsive while images
		// are written.
		worker.Priority = System.Threading.ThreadPriority.BelowNormal;
		worker.Start();
	}
	System.Threading.Thread worker;

	// --- encodage des tampons en images ---
	public string EncodeNow()
	{
		// compter les pixels de chaque objet dessine (sous-pixels SSAA ramenes en pixels)
		long[] pc = new long[drawnHandles.Count];
		// oid values 1..count map to pc[0..count-1]; any value outside that range is ignored.
		for (int i = 0; i < oid.Length; i++)
		{
			int id = oid[i];
			if (id > 0 && id <= pc.Length) pc[id - 1]++;
		}
		DrawnHandles = drawnHandles.ToArray();
		DrawnPixels = new int[pc.Length];
		// Integer division turns sub-pixels into pixels; with ssaa=2, 10 sub-pixels count as 2
		// pixels.
		for (int i = 0; i < pc.Length; i++) DrawnPixels[i] = (int)(pc[i] / (ssaa * ssaa));

		// plage de profondeur : bornes en percentiles (3e..97e) des valeurs reelles.
		List<float> vals = new List<float>();
		// Only every 13th sample is read, which keeps the sort small.
		for (int i = 0; i < zbuf.Length; i += 13)  // sous-echantillonnage rapide
			if (zbuf[i] < float.MaxValue) vals.Add(zbuf[i]);
		double near = 0, far = 1;
		// With 20 samples or fewer the range stays at 0..1.
		if (vals.Count > 20)
		{
			vals.Sort();
			// With 1000 samples, far = vals[970]*1.05 and near = vals[30]*0.9, so outliers clip
			// instead of stretching the scale.
			far = vals[Math.Min(vals.Count - 1, (int)(vals.Count * 0.97))] * 1.05;
			near = vals[(int)(vals.Count * 0.03)] * 0.9;
			// A range that is too narrow is widened by starting it at zero.
			if (near >= far * 0.8) near = 0;
		}

		byte[] dep = new byte[w * h * 3], nrm = new byte[w * h * 3],
			alb_ = new byte[w * h * 3], idm = new byte[w * h * 3], sil = new byte[w * h * 3];

		// --- downsample SSAA ---
		int ss2 = ssaa * ssaa, covered = 0, topCovered = 0, topBand = Math.Max(1, (int)(h * 0.12));
		for (int y = 0; y < h; y++)
			for (int x = 0; x < w; x++)
			{
				int cov = 0, sr = 0, sg = 0, sb = 0, nr = 0, ng = 0, nb = 0, n_ = 0;
				for (int j = 0; j < ssaa; j++)
					for (int i = 0; i < ssaa; i++)
					{
						int hi = (y * ssaa + j) * W + (x * ssaa + i);
						if (oid[hi] == 0) continue;
						n_++;
						double z = zbuf[hi];
						// Near surfaces become bright and far ones dark; values outside the range
						// are clamped to 0..255.
						double t = far > near ? 1.0 - (z - near) / (far - near) : 1.0;
						cov += (int)Math.Max(0, Math.Min(255, t * 255));
						sr += alb[hi * 3]; sg += alb[hi * 3 + 1]; sb += alb[hi * 3 + 2];
						nr += nor[hi * 3]; ng += nor[hi * 3 + 1]; nb += nor[hi * 3 + 2];
					}
				int o_ = (y * w + x) * 3;
				if (n_ > 0) { covered++; if (y < topBand) topCovered++; }
				// Coverage fraction; with ssaa=2 and 3 covered sub-pixels, 3*255/4 gives 191.
				sil[o_] = sil[o_ + 1] = sil[o_ + 2] = (byte)(n_ * 255 / ss2);
				// The sum is divided by all ss2 sub-pixels, empty ones included, so partly covered
				// pixels come out darker.
				byte gl = (byte)(cov / ss2);
				dep[o_] = dep[o_ + 1] = dep[o_ + 2] = gl;
				alb_[o_] = (byte)(sr / ss2); alb_[o_ + 1] = (byte)(sg / ss2); alb_[o_ + 2] = (byte)(sb / ss2);
				nrm[o_] = (byte)(nr / ss2); nrm[o_ + 1] = (byte)(ng / ss2); nrm[o_ + 2] = (byte)(nb / ss2);
				// id : pas de moyenne (couleurs symboliques) -> sous-pixel central
				int hi0 = ((y * ssaa + ssaa / 2) * W + (x * ssaa + ssaa / 2));
				idm[o_] = idc[hi0 * 3]; idm[o_ + 1] = idc[hi0 * 3 + 1]; idm[o_ + 2] = idc[hi0 * 3 + 2];
			}

		// --- edges : discontinuite (id different, profondeur ou normale) ---
		byte[] edgesB = new byte[w * h * 3];
		// Each pixel is compared with its right and lower neighbours, and both pixels of a
		// differing pair are marked.
		for (int y = 0; y < h; y++)
			for (int x = 0; x < w; x++)
			{
				int o_ = (y * w + x) * 3;
				for (int d = 0; d < 2; d++)
				{
					int x2 = x + (d == 0 ? 1 : 0), y2 = y + (d == 1 ? 1 : 0);
					if (x2 >= w || y2 >= h) continue;
					int o2 = (y2 * w + x2) * 3;
					bool ed = idm[o_] != idm[o2] || idm[o_ + 1] != idm[o2 + 1] || idm[o_ + 2] != idm[o2 + 2];
					// Depth edges need both pixels to be non-zero and a step of more than 14 grey
					// levels.
					if (!ed && dep[o_] > 0 && dep[o2] > 0)
						ed = Math.Abs(dep[o_] - dep[o2]) > 14;
					// Normals are decoded back to [-1,1]; the length test skips weak averaged
					// normals, and a cosine below 0.8 means more than about 37 degrees apart.
					if (!ed && nrm[o_] + nrm[o_ + 1] + nrm[o_ + 2] > 0 && nrm[o2] + nrm[o2 + 1] + nrm[o2 + 2] > 0)
					{
						double nx1 = nrm[o_] / 127.5 - 1, ny1 = nrm[o_ + 1] / 127.5 - 1, nz1 = nrm[o_ + 2] / 127.5 - 1;
						double nx2 = nrm[o2] / 127.5 - 1, ny2 = nrm[o2 + 1] / 127.5 - 1, nz2 = nrm[o2 + 2] / 127.5 - 1;
						double l1 = Math.Sqrt(nx1 * nx1 + ny1 * ny1 + nz1 * nz1), l2 = Math.Sqrt(nx2 * nx2 + ny2 * ny2 + nz2 * nz2);
						if (l1 > 0.3 && l2 > 0.3 && (nx1 * nx2 + ny1 * ny2 + nz1 * nz2) / (l1 * l2) < 0.8) ed = true;
					}
					if (ed)
					{
						edgesB[o_] = edgesB[o_ + 1] = edgesB[o_ + 2] = 255;
						edgesB[o2] = edgesB[o2 + 1] = edgesB[o2 + 2] = 255;
					}
				}
			}

		// File names are appended straight to outPrefix, so the prefix must end with its own
		// separator.
		Save(sil, w, h, outPrefix + "silhouette.png", false);
		Save(edgesB, w, h, outPrefix + "edges.png", false);
		Save(dep, w, h, outPrefix + "depth.png", false);
		Save(nrm, w, h, outPrefix + "normal.png", false);
		Save(idm, w, h, outPrefix + "id.png", false);
		Save(alb_, w, h, outPrefix + "base.jpg", true);

		// resultat JSON
		System.Text.StringBuilder res = new System.Text.StringBuilder();
		// The JSON is built by hand: numbers use the invariant culture, and the error text has
		// backslashes and double quotes replaced.
		res.Append("{\"width\":" + w + ",\"height\":" + h + ",\"ssaa\":" + ssaa
			+ ",\"nodesRequested\":" + objs.Count + ",\"nodesFound\":" + nodes.Count + ",\"drawn\":" + drawnObjs + ",\"noMesh\":" + noMesh + ",\"errors\":" + errors
			+ ",\"trianglesIn\":" + trisIn + ",\"trianglesRasterised\":" + trisDrawn
			+ ",\"coveragePct\":" + (100.0 * covered / (w * h)).ToString("0.0", CultureInfo.InvariantCulture)
			+ ",\"topCoveragePct\":" + (100.0 * topCovered / (w * topBand)).ToString("0.0", CultureInfo.InvariantCulture)
			+ ",\"depthNear\":" + near.ToString("0.0", CultureInfo.InvariantCulture)
			+ ",\"depthFar\":" + far.ToString("0.0", CultureInfo.InvariantCulture)
			+ ",\"ms\":" + sw.ElapsedMilliseconds
			+ ",\"firstError\":\"" + firstError.Replace("\\", "/").Replace("\"", "'") + "\"}");
		return res.ToString();
	}

	// --- triangle : clipping near-plane + zbuffer float32 ---
	static bool Tri(double x0, double y0, double z0, double x1, double y1, double z1, double x2, double y2, double z2,
		double znear, double focal, double cx0, double cy0, int W, int H, float[] zbuf, int[] oid, byte[] alb, byte[] nor, byte[] idc,
		int objIndex, Obj o, int ar, int ag, int ab, byte nR, byte nG, byte nB)
	{
		// Depth d is positive in front of the camera.
		double d0 = -z0, d1 = -z1, d2 = -z2;
		if (d0 <= znear && d1 <= znear && d2 <= znear) return false; // tout derriere
		// clipping contre le plan d=znear (Sutherland-Hodgman sur 1 axe)
		double[] cxs = new double[4], cys = new double[4], cds = new double[4];
		int cn = 0;
		double[] X = new double[] { x0, x1, x2 }, Y = new double[] { y0, y1, y2 }, Dp = new double[] { d0, d1, d2 };
		for (int k = 0; k < 3; k++)
		{
			int a = k, b = (k + 1) % 3;
			bool ia = Dp[a] > znear, ib = Dp[b] > znear;
			if (ia) { cxs[cn] = X[a]; cys[cn] = Y[a]; cds[cn] = Dp[a]; cn++; }
			if (ia != ib)
			{
				// With Dp[a]=0.5, Dp[b]=2.5 and znear=1, u=0.25 puts the new vertex exactly at
				// depth znear.
				double u = (znear - Dp[a]) / (Dp[b] - Dp[a]);
				if (cn < 4) { cxs[cn] = X[a] + (X[b] - X[a]) * u; cys[cn] = Y[a] + (Y[b] - Y[a]) * u; cds[cn] = znear; cn++; }
			}
		}
		// Fewer than 3 vertices left means nothing to draw.
		if (cn < 3) return false;
		bool any = Raster(cxs[0], cys[0], cds[0], cxs[1], cys[1], cds[1], cxs[2], cys[2], cds[2],
			focal, cx0, cy0, W, H, zbuf, oid, alb, nor, idc, objIndex, o, ar, ag, ab, nR, nG, nB);
		// A clipped quad is split into triangles (0,1,2) and (0,2,3).
		if (cn == 4) any |= Raster(cxs[0], cys[0], cds[0], cxs[2], cys[2], cds[2], cxs[3], cys[3], cds[3],
			focal, cx0, cy0, W, H, zbuf, oid, alb, nor, idc, objIndex, o, ar, ag, ab, nR, nG, nB);
		return any;
	}

	// rasterisation d'un triangle projete (coordonnees barycentriques)
	static bool Raster(double x0, double y0, double d0, double x1, double y1, double d1, double x2, double y2, double d2,
		double focal, double cx0, double cy0, int W, int H, float[] zbuf, int[] oid, byte[] alb, byte[] nor, byte[] idc,
		int objIndex, Obj o, int ar, int ag, int ab, byte nR, byte nG, byte nB)
	{
		// projection : sx = cx0 + focal*x_cam/d ; sy = cy0 - focal*y_cam/d
		double sx0 = cx0 + focal * x0 / d0, sy0 = cy0 - focal * y0 / d0;
		double sx1 = cx0 + focal * x1 / d1, sy1 = cy0 - focal * y1 / d1;
		double sx2 = cx0 + focal * x2 / d2, sy2 = cy0 - focal * y2 / d2;

		double mnx = Math.Min(sx0, Math.Min(sx1, sx2)), mxx = Math.Max(sx0, Math.Max(sx1, sx2));
		double mny = Math.Min(sy0, Math.Min(sy1, sy2)), mxy = Math.Max(sy0, Math.Max(sy1, sy2));
		// A bounding box entirely outside the buffer draws nothing.
		if (mxx < 0 || mxy < 0 || mnx >= W || mny >= H) return false;
		int xa = Math.Max(0, (int)Math.Floor(mnx)), xb = Math.Min(W - 1, (int)Math.Ceiling(mxx));
		int ya = Math.Max(0, (int)Math.Floor(mny)), yb = Math.Min(H - 1, (int)Math.Ceiling(mxy));

		// Twice the signed screen area; multiplying by its inverse gives correct weights for
		// either winding.
		double den = (sx1 - sx0) * (sy2 - sy0) - (sx2 - sx0) * (sy1 - sy0);
		if (Math.Abs(den) < 1e-9) return false;
		double inv = 1.0 / den;
		// 1/depth varies linearly across the screen, unlike depth itself.
		double id0 = 1.0 / d0, id1 = 1.0 / d1, id2 = 1.0 / d2; // 1/prof interpolable lineairement

		bool drew = false;
		for (int y = ya; y <= yb; y++)
		{
			double pyc = y + 0.5;
			for (int x = xa; x <= xb; x++)
			{
				double pxc = x + 0.5;
				// Weights are sampled at the pixel centre; a belongs to vertex 0 and b to vertex
				// 1.
				double a = ((sx1 - pxc) * (sy2 - pyc) - (sx2 - pxc) * (sy1 - pyc)) * inv;
				double b = ((sx2 - pxc) * (sy0 - pyc) - (sx0 - pxc) * (sy2 - pyc)) * inv;
				double c = 1 - a - b;
				// The small tolerance lets pixels exactly on a shared edge be covered by both
				// triangles.
				if (a < -1e-6 || b < -1e-6 || c < -1e-6) continue;
				double invz = a * id0 + b * id1 + c * id2;
				if (invz <= 0) continue;
				float z = (float)(1.0 / invz); // profondeur (unites scene)
				// far plane : les triangles derriere lui sont ignores
				if (zfarS > 0 && z > zfarS) continue;
				int hi = y * W + x;
				// A strict comparison lets the first surface drawn keep a tied pixel.
				if (z < zbuf[hi])
				{
					zbuf[hi] = z;
					oid[hi] = objIndex;
					int base_ = hi * 3;
					alb[base_] = (byte)ar; alb[base_ + 1] = (byte)ag; alb[base_ + 2] = (byte)ab;
					nor[base_] = nR; nor[base_ + 1] = nG; nor[base_ + 2] = nB;
					idc[base_] = (byte)o.PickR; idc[base_ + 1] = (byte)o.PickG; idc[base_ + 2] = (byte)o.PickB;
					drew = true;
				}
			}
		}
		return drew;
	}

	// --- resolution materiau -> couleur ---
	// Sans table, on garde la couleur par defaut du noeud (DefaultR..B).
	static int Lookup(Obj o, int matId, out int r, out int g, out int b)
	{
		// Returns 0 when there is no table, 1 for an exact id match and 2 for the modulo fallback.
		r = o.DefaultR; g = o.DefaultG; b = o.DefaultB;
		int n = o.TabId == null ? 0 : o.TabId.Length;
		if (n == 0) return 0; // rien : couleur du noeud
		for (int k = 0; k < n; k++)
			if (o.TabId[k] == matId) { r = o.TabR[k]; g = o.TabG[k]; b = o.TabB[k]; return 1; } // exact
		// No exact match wraps the id into the table: n=3 and matId=5 give entry 1, and matId=0
		// gives entry 2.
		int kk = ((matId - 1) % n + n) % n;
		r = o.TabR[kk]; g = o.TabG[kk]; b = o.TabB[kk]; return 2; // repli modulo
	}

	// couleur moyenne de l'image, reduite a 8x8 pixels puis moyennee.
	public static int[] MeanColor(string path)
	{
		try
		{
			// Returns null for a missing file or any decoding failure.
			if (!File.Exists(path)) return null;
			using (Bitmap src = new Bitmap(path))
			using (Bitmap sm = new Bitmap(8, 8, PixelFormat.Format24bppRgb))
			{
				using (Graphics gr = Graphics.FromImage(sm))
				using (ImageAttributes ia = new ImageAttributes())
				{
					// Mirrored edges keep bilinear sampling from blending in dark borders.
					ia.SetWrapMode(WrapMode.TileFlipXY);
					gr.InterpolationMode = InterpolationMode.HighQualityBilinear;
					gr.PixelOffsetMode = PixelOffsetMode.Half;
					gr.DrawImage(src, new Rectangle(0, 0, 8, 8), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, ia);
				}
				long sr = 0, sg = 0, sb = 0;
				for (int y = 0; y < 8; y++)
					for (int x = 0; x < 8; x++)
					{
						Color c = sm.GetPixel(x, y);
						sr += c.R; sg += c.G; sb += c.B;
					}
				// Mean of the 64 downscaled pixels for each channel.
				return new int[] { (int)(sr / 64), (int)(sg / 64), (int)(sb / 64) };
			}
		}
		catch { return null; }
	}

	// ecriture d'un tampon RGB en PNG ou en JPEG
	static void Save(byte[] rgb, int w, int h, string path, bool jpeg)
	{
		using (Bitmap bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb))
		{
			// Write-only lock over the whole image, in the same 24-bit format as the bitmap.
			BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
			CopyRgbToBgr(rgb, w, h, bd);
			bmp.UnlockBits(bd);
			if (jpeg)
			{
				// JPEG qualite 95
				ImageCodecInfo jc = null;
				// Takes the last encoder whose MIME type is JPEG.
				foreach (ImageCodecInfo c in ImageCodecInfo.GetImageEncoders())
					if (c.MimeType == "image/jpeg") jc = c;
				EncoderParameters ep = new EncoderParameters(1);
				ep.Param[0] = new EncoderParameter(Encoder.Quality, 95L);
				bmp.Save(path, jc, ep);
			}
			else bmp.Save(path, ImageFormat.Png);
		}
	}

	// copie RGB -> BGR ligne par ligne dans les donnees verrouillees du bitmap
	static void CopyRgbToBgr(byte[] rgb, int w, int h, BitmapData bd)
	{
		// One reused row buffer; GDI+ 24-bit pixels are stored as BGR.
		byte[] row = new byte[w * 3];
		for (int y = 0; y < h; y++)
		{
			for (int x = 0; x < w; x++)
			{
				int i = (y * w + x) * 3;
				row[x * 3] = rgb[i + 2]; row[x * 3 + 1] = rgb[i + 1]; row[x * 3 + 2] = rgb[i];
			}
			// Rows are copied one at a time because bd.Stride may be padded past w*3 bytes.
			Marshal.Copy(row, 0, new IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride), w * 3);
		}
	}

	/// <summary>
	/// One requested node: its pick colour for the id image, default colour, face stride and
	/// material colour table.
	/// </summary>
	sealed class Obj
	{
		public int Handle;
		public int PickR;
		public int PickG;
		public int PickB;
		public int DefaultR;
		public int DefaultG;
		public int DefaultB;
		public int Stride;
		/// <summary>
		/// Parallel arrays of equal length n, indexed together by Lookup.
		/// </summary>
		public int[] TabId;
		public int[] TabR;
		public int[] TabG;
		public int[] TabB;
	}
}
