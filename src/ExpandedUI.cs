/*
 * Runs a client-side merchant menu drawn on its own overlay canvas, and a vote-only ballot built
 * from the same pieces. F4 raycasts for a nearby shopkeeper and sends an open request, and
 * OpenConfirmed later opens the menu if that merchant is still valid. While it is open, Update
 * handles mouse and keyboard or pad input, and every 0.25 s compares a signature string of the
 * shown state. When that signature changes, Build tears down and redraws the tab through DrawRows,
 * Row and Pages. The buttons list is the shared index space for navigation, hover handlers and
 * focus, so it must always match the buttons currently drawn.
 */
using System.Collections.Generic; using System.Linq; using UnityEngine; using UnityEngine.UI; namespace YAPYAPExpanded; internal sealed class ExpandedUI:MonoBehaviour{static ExpandedUI instance;GameObject root;Transform content;uint merchant;int tab,page;float next;bool ballotOnly;TMPro.TMP_FontAsset font;TMPro.TMP_Text voteLabel;TMPro.TMP_Text statusLabel;ReleaseEvent activeVote;UnityEngine.UI.Button mousePressed;
 readonly List<Button> buttons=new();
 readonly MenuNavigation navigation=new();
 string signature="";
 void Awake()=>instance=this;
 /// <summary>
 /// Casts up to 4 units along the local pawn's aim, ignoring triggers, and sorts the hits by
 /// distance. The first collider that is not the player's own decides the result, so a wall or a
 /// prop without a NetworkIdentity in front of the shopkeeper gives null.
 /// </summary>
 internal static YAPYAP.Npc.Shopkeeper.ShopkeeperStateMachine FindMerchant(){var p=YAPYAP.Pawn.LocalInstance;if(p==null||p.IsDead||p.IsExtracted)return null;foreach(var h in Physics.RaycastAll(p.LookOrigin,p.AimDirection,4f,~0,QueryTriggerInteraction.Ignore).OrderBy(h=>h.distance)){var id=h.collider.GetComponentInParent<Mirror.NetworkIdentity>();if(id!=p.netIdentity)return id?.GetComponentInChildren<YAPYAP.Npc.Shopkeeper.ShopkeeperStateMachine>(true);}return null;}
 /// <summary>
 /// The merchant netId is stored before the request is sent so that OpenConfirmed and the later
 /// validity checks can use it. True means only that the request was sent, not that the menu
 /// opened.
 /// </summary>
 internal static bool TryOpenNearMerchant(){if(instance==null||!Mirror.NetworkClient.ready||!ModMenuInput.CanOpen)return false;var m=FindMerchant();if(m==null)return false;instance.merchant=m.netIdentity.netId;Mirror.NetworkClient.Send(new ReleaseRequest(){Action=0,Merchant=instance.merchant});return true;}
 /// <summary>
 /// Opens in shop mode only if the stored merchant still passes MerchantValid for the local pawn
 /// when the confirmation arrives.
 /// </summary>
 internal static void OpenConfirmed(){var p=YAPYAP.Pawn.LocalInstance;if(instance!=null&&CharacterUpgrades.MerchantValid(p,instance.merchant,out _))instance.Open(false);}
 /// <summary>
 /// Input ownership must be granted by ModMenuInput before anything is built, and the selection is
 /// reset so that focus starts on the first button.
 /// </summary>
 void Open(bool vote){if(root!=null)return;if(!ModMenuInput.Open(this))return;ballotOnly=vote;navigation.Selected=0;Build();}
 /// <summary>
 /// Clearing the signature makes the first poll after the next open rebuild, even if the state has
 /// not changed.
 /// </summary>
 void Close(){if(root!=null)Destroy(root);root=null;content=null;buttons.Clear();ModMenuInput.Close(this);signature="";}
 /// <summary>
 /// Anchors and offsets define each rect. For example, anchors 0..1 with lo (24,570) and hi
 /// (-24,-16) in the 940×630 panel give x 24..916 and y 570..614.
 /// </summary>
 GameObject Rect(string name,Transform parent,Vector2 min,Vector2 max,Vector2 lo,Vector2 hi){var g=new GameObject(name,typeof(RectTransform));g.transform.SetParent(parent,false);var r=(RectTransform)g.transform;r.anchorMin=min;r.anchorMax=max;r.offsetMin=lo;r.offsetMax=hi;return g;}
 /// <summary>
 /// Text shrinks from size down to max(12, size-6), so size 14 can go down to 12. Labels are not
 /// raycast targets, so they never block clicks on the buttons under them.
 /// </summary>
 TMPro.TMP_Text Label(Transform parent,string value,Vector2 lo,Vector2 hi,int size=20){var t=Rect("Label",parent,Vector2.zero,Vector2.one,lo,hi).AddComponent<TMPro.TextMeshProUGUI>();t.font=font;t.fontSize=size;t.enableAutoSizing=true;t.fontSizeMin=Mathf.Max(12,size-6);t.fontSizeMax=size;t.text=value;t.color=new Color(.91f,.87f,1f);t.raycastTarget=false;t.alignment=TMPro.TextAlignmentOptions.MidlineLeft;t.textWrappingMode=TMPro.TextWrappingModes.Normal;return t;}
 /// <summary>
 /// Unity's own navigation is turned off so that only Navigate and Focus move the selection. The
 /// name carries the lo offset, which stays the same across rebuilds, so Build can find the same
 /// button again. The action runs only when navigation.TakeActivation() allows it.
 /// </summary>
 void Button(Transform parent,string value,Vector2 lo,Vector2 hi,System.Action action,bool usable=true){var b=Rect("Action",parent,Vector2.zero,Vector2.one,lo,hi);var image=b.AddComponent<Image>();image.sprite=null;image.color=Color.white;var button=b.AddComponent<Button>();button.targetGraphic=image;var colors=button.colors;colors.normalColor=new Color(.19f,.09f,.29f);colors.highlightedColor=new Color(.4f,.23f,.58f);colors.selectedColor=new Color(.47f,.29f,.65f);colors.pressedColor=new Color(.31f,.15f,.48f);colors.disabledColor=new Color(.12f,.09f,.17f,.65f);button.colors=colors;button.interactable=usable;button.navigation=new Navigation{mode=Navigation.Mode.None};var text=Label(b.transform,value,new Vector2(12,2),new Vector2(-12,-2),18);text.alignment=TMPro.TextAlignmentOptions.Center;button.onClick.AddListener(()=>{if(navigation.TakeActivation())action();});b.name="Action_"+lo.x+"_"+lo.y;var hover=b.AddComponent<MenuHover>();hover.Menu=this;hover.Index=buttons.Count;buttons.Add(button);}
 /// <summary>
 /// Rebuilds every child of the panel from the current state, then restores focus to the button
 /// that was selected before.
 /// </summary>
 void Build(){
  // Preserve input focus across rebuilds.
  var selectedKey=buttons.Count>navigation.Selected&&navigation.Selected>=0?buttons[navigation.Selected].name:null;
  // Clears the EventSystem selection before the selected button is destroyed.
  if(UnityEngine.EventSystems.EventSystem.current!=null)UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
  // Destroy is deferred to the end of the frame, so each old child is deactivated first to stop it
  // drawing or taking raycasts this frame.
  if(content!=null)foreach(Transform obsolete in content){obsolete.gameObject.SetActive(false);Destroy(obsolete.gameObject);}
  // A press remembered on a destroyed button must not turn into a click on release.
  buttons.Clear();mousePressed=null;
  // The font is looked up once, from the first loaded TMP text that has one, with TMP's default
  // font as the fallback.
  voteLabel=statusLabel=null;activeVote=default;if(font==null)font=Resources.FindObjectsOfTypeAll<TMPro.TMP_Text>().FirstOrDefault(t=>t!=null&&t.font!=null)?.font??TMPro.TMP_Settings.defaultFontAsset;
  // The root is built only once per open, and only its children are replaced on rebuild. The
  // canvas sorts above everything else and scales from a 1280×720 reference, with the 940×630
  // panel centred.
  if(root==null){root=new GameObject("ExpandedMerchant",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler),typeof(GraphicRaycaster));var canvas=root.GetComponent<Canvas>();canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.sortingOrder=short.MaxValue;var scaler=root.GetComponent<CanvasScaler>();scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;scaler.referenceResolution=new Vector2(1280,720);scaler.matchWidthOrHeight=.5f;var panel=Rect("MerchantPanel",root.transform,Vector2.one*.5f,Vector2.one*.5f,new Vector2(-470,-315),new Vector2(470,315));var image=panel.AddComponent<Image>();image.sprite=null;image.color=new Color(.045f,.025f,.075f,.98f);var outline=panel.AddComponent<Outline>();outline.effectColor=new Color(.43f,.23f,.62f,.85f);outline.effectDistance=new Vector2(2,-2);content=panel.transform;}
  Label(content,ballotOnly?Loc.Text("vote.title"):Loc.Text("shop.title"),new Vector2(24,570),new Vector2(-24,-16),26);
  // Four tabs, each 220 wide, stepping 222 apart: for n=1 the tab spans x 242..462. Choosing a tab
  // returns to page 0 and clears the signature so the next poll redraws.
  if(!ballotOnly){for(var n=0;n<4;n++){int current=n;Button(content,Loc.Text(new[]{"shop.wands","shop.upgrades","shop.classes","shop.reforge"}[n]),new Vector2(20+n*222,520),new Vector2(-700+n*222,-70),()=>{tab=current;page=0;signature="";});}}
  // DrawRows runs before the language and close buttons, so those two always come after the row
  // buttons in the buttons list.
  DrawRows();Button(content,Loc.Format("ui.language",ModLocalization.ChoiceLabel),new Vector2(24,18),new Vector2(-440,-567),()=>{ModLocalization.Cycle();signature="";});
  Button(content,Loc.Text("ui.close"),new Vector2(715,18),new Vector2(-24,-567),Close);statusLabel=Label(content,StatusText(),new Vector2(24,65),new Vector2(-24,-545),14);
  // If no button with the old name exists, selection falls back to index 0, and Focus then moves
  // it to an enabled button if needed.
  int preserved=buttons.FindIndex(b=>b.name==selectedKey);navigation.Selected=preserved>=0?preserved:0;Focus();}
 /// <summary>
 /// Status text is left empty while the status key is "release.open", and the controls hint is
 /// always shown.
 /// </summary>
 string StatusText()=>(ReleaseNetwork.Status=="release.open"?"":Loc.Text(ReleaseNetwork.Status))+"  "+ModMenuInput.Controls;
 /// <summary>
 /// Each row is 70 units tall starting at y=455, so row 0 has its text at 417..481 and its button
 /// at 435..475. A locked row shows the locked text instead of a button. The button is enabled only
 /// when gold covers the price, and it is disabled if there is no GameManager.
 /// </summary>
 void Row(int index,string name,string effect,int price,bool locked,System.Action action,string actionKey="shop.buy_price",string lockedKey="upgrade.max"){float y=455-index*70;Label(content,name+"\n"+effect,new Vector2(26,y-38),new Vector2(-270,y-604),18);if(locked)Label(content,Loc.Text(lockedKey),new Vector2(670,y-22),new Vector2(-25,y-588),17);else Button(content,Loc.Format(actionKey,price),new Vector2(676,y-20),new Vector2(-24,y-610),action,YAPYAP.GameManager.Instance!=null&&YAPYAP.GameManager.Instance.Gold>=price);}
 void Request(int action,int value=0,int expected=0,uint target=0)=>Mirror.NetworkClient.Send(new ReleaseRequest(){Merchant=merchant,Action=action,Value=value,Expected=expected,Target=target});
 /// <summary>
 /// Picks the vote with the earliest deadline; default(ReleaseEvent) has Target 0 and means there
 /// is none. A pending vote replaces all shop rows with its prompt and yes/no buttons. The owner is
 /// "?" if the owner is not spawned.
 /// </summary>
 void DrawRows(){var p=YAPYAP.Pawn.LocalInstance;if(p==null)return;var state=PlayerProgression.State(p);var vote=PurchaseVotingSystem.Visible.Values.OrderBy(v=>v.Until).FirstOrDefault();if(vote.Target!=0){activeVote=vote;string owner=Mirror.NetworkClient.spawned.TryGetValue(vote.Owner,out var id)?id.GetComponent<YAPYAP.Pawn>()?.PlayerName:"?";
   // The remaining seconds are clamped at 0, and Update refreshes this label every frame without a
   // rebuild.
   voteLabel=Label(content,Loc.Format("vote.prompt",VoteTitle(vote),vote.A,owner,Mathf.Max(0,(int)(vote.Until-Mirror.NetworkTime.time))),new Vector2(24,370),new Vector2(-24,-130),21);Button(content,Loc.Text("vote.yes"),new Vector2(160,270),new Vector2(-510,-315),()=>Vote(vote,true));Button(content,Loc.Text("vote.no"),new Vector2(510,270),new Vector2(-160,-315),()=>Vote(vote,false));return;}
  // Ballot mode shows nothing but the vote.
  if(ballotOnly)return;Label(content,Loc.Format("upgrade.gold",YAPYAP.GameManager.Instance?.Gold??0),new Vector2(24,489),new Vector2(-500,-114),16);
  if(tab==2)Label(content,Loc.Format("class.current",state.Class>0?Loc.Text("class."+((PlayerClass)state.Class).ToString().ToLowerInvariant()):Loc.Text("class.none")),new Vector2(455,480),new Vector2(-24,-108),24).color=new Color(.45f,.88f,1);
  // A read-only list of owned wands with their traits, five per page. Rows are placed as Row
  // places them but span the full width, because there is no action button.
  if(tab==0){var wands=OwnedWands(p);Pages(wands.Length);if(wands.Length==0)Label(content,Loc.Text("traits.empty"),new Vector2(26,390),new Vector2(-26,-180),20);for(int i=page*5;i<Mathf.Min(wands.Length,page*5+5);i++)Label(content,wands[i].DisplayName+"\n"+TraitDescription(WandModifierSystem.Records[wands[i].netId].Trait),new Vector2(26,455-(i-page*5)*70-38),new Vector2(-26,455-(i-page*5)*70-604),18);}
  // Each upgrade request carries the level currently shown as Expected.
  if(tab==1){var upgrades=CharacterUpgrades.Levels(p);for(int i=0;i<3;i++){int current=i,level=upgrades.Get(i);Row(i,Loc.Text(new[]{"upgrade.health","upgrade.speed","upgrade.inventory"}[i])+" "+level+" / "+UpgradeRules.Max(i),i==0?Loc.Format("upgrade.hp_effect",UpgradeRules.HpPerLevel):i==1?Loc.Format("upgrade.speed_effect",UpgradeRules.SpeedPerLevel*100):Loc.Format("upgrade.slots_effect",UpgradeRules.SlotsPerLevel),UpgradeRules.Price(i,level),level>=UpgradeRules.Max(i),()=>Mirror.NetworkClient.Send(new UpgradeRequest(){Merchant=merchant,Kind=current,Expected=level,Token=1}));}
   // Stamina caps at 4, and the price key names the next level: at Stamina 2 it reads
   // "Level3Price". At the cap the price is 0 and the row shows as locked.
   Row(3,Loc.Text("upgrade.stamina")+" "+state.Stamina+" / 4",Loc.Format("upgrade.stamina_effect",Balance.I("UpgradeStamina","BonusPerLevel")),state.Stamina<4?Balance.I("UpgradeStamina","Level"+(state.Stamina+1)+"Price"):0,state.Stamina>=4,()=>Request(2,expected:state.Stamina));
   // Shield caps at 3, and the effect text shows ShieldMax for the next level, clamped to 3.
   Row(4,Loc.Text("upgrade.shield")+" "+state.ShieldLevel+" / 3",Loc.Format("upgrade.shield_effect",ReleaseRules.ShieldMax(Mathf.Min(3,state.ShieldLevel+1))),state.ShieldLevel<3?Balance.I("UpgradeShield","Level"+(state.ShieldLevel+1)+"Price"):0,state.ShieldLevel>=3,()=>Request(3,expected:state.ShieldLevel));}
  // Classes are values 1..4 drawn in rows 0..3. Once any class is held, every row is locked with
  // the already-selected text.
  if(tab==2){for(int i=1;i<=4;i++){int raw=i;var c=(PlayerClass)raw;Row(i-1,Loc.Text("class."+c.ToString().ToLowerInvariant()),ClassDescription(c),ReleaseRules.ClassPrice(c),state.Class!=0,()=>Request(1,raw),"shop.buy_price","class.already_selected");}
   // Resetting a class offers the refund computed from the amount paid.
   if(state.Class!=0)Button(content,Loc.Format("class.reset",ReleaseRules.Refund(state.Paid)),new Vector2(25,105),new Vector2(-260,-480),()=>Request(4));}
  // Reforge rows are never locked. The request names the wand by netId and sends its current trait
  // as Expected.
  if(tab==3){var wands=OwnedWands(p);Pages(wands.Length);if(wands.Length==0)Label(content,Loc.Text("traits.empty"),new Vector2(26,390),new Vector2(-26,-180),20);for(int i=page*5;i<Mathf.Min(wands.Length,page*5+5);i++){var wand=wands[i];var record=WandModifierSystem.Records[wand.netId];Row(i-page*5,wand.DisplayName,TraitDescription(record.Trait),ReleaseRules.Reforge(record.BasePrice),false,()=>Request(5,expected:(int)record.Trait,target:wand.netId),"shop.reforge_price");}}}
 /// <summary>
 /// The last page index is (count-1)/5, so 11 wands give pages 0..2. C# division truncates toward
 /// zero, so 0 wands give 0. The page is clamped when items vanish, and no paging buttons are drawn
 /// when there is a single page.
 /// </summary>
 void Pages(int count){int maximum=Mathf.Max(0,(count-1)/5);page=Mathf.Min(page,maximum);if(maximum==0)return;Button(content,Loc.Text("ui.previous"),new Vector2(24,105),new Vector2(-670,-495),()=>{page=Mathf.Max(0,page-1);signature="";},page>0);Button(content,Loc.Text("ui.next"),new Vector2(675,105),new Vector2(-24,-495),()=>{page=Mathf.Min(maximum,page+1);signature="";},page<maximum);}   
 /// <summary>
 /// The balance value for the trait is turned into a percentage by multiplying by 100. Any trait
 /// without its own case uses UnstableStrength, and the unstable chance is always passed as a
 /// second argument.
 /// </summary>
 static string TraitDescription(WandTrait trait)=>Loc.Text("trait."+trait.ToString().ToLowerInvariant())+" — "+Loc.Format("trait."+trait.ToString().ToLowerInvariant()+".description",Balance.F("Traits",trait switch{WandTrait.Heavy=>"HeavySpeedPenalty",WandTrait.Narrow=>"NarrowRadiusPenalty",WandTrait.Brief=>"BriefDurationPenalty",WandTrait.ShortRange=>"ShortRangePenalty",WandTrait.Weak=>"WeakDamagePenalty",WandTrait.Slow=>"SlowCooldownIncrease",WandTrait.Light=>"LightSpeedBonus",WandTrait.Stable=>"StableNegativeWeight",WandTrait.Wide=>"RadiusBonus",WandTrait.Lasting=>"DurationBonus",WandTrait.LongRange=>"RangeBonus",WandTrait.Powerful=>"PowerfulDamageBonus",WandTrait.Quick=>"QuickCooldownReduction",_=>"UnstableStrength"})*100,Balance.F("Traits","UnstableChance")*100);
 /// <summary>
 /// Each class gets its own argument list for its description, and any class not matched earlier
 /// gets the scavenger values.
 /// </summary>
 static string ClassDescription(PlayerClass c)=>Loc.Format("class."+c.ToString().ToLowerInvariant()+".description",c==PlayerClass.Mage?new object[]{Balance.F("Classes","MageCooldownReduction")*100}:c==PlayerClass.Scout?new object[]{Balance.F("Classes","ScoutSpeedBonus")*100,Balance.F("Classes","ScoutNoiseReduction")*100}:c==PlayerClass.Heavy?new object[]{Balance.F("Classes","HeavyMagicDamageBonus")*100,Balance.I("Classes","HeavyHealthBonus"),Balance.F("Classes","HeavySpeedPenalty")*100,Balance.F("Classes","HeavyStaminaPenalty")*100}:new object[]{Balance.I("Classes","ScavengerExtraSlots"),Balance.F("Classes","ScavengerScoreBonus")*100});
 /// <summary>
 /// Uses the display name of the prop named by Other when it is spawned and has a
 /// NetworkPuppetProp, and otherwise the localized text key.
 /// </summary>
 static string VoteTitle(ReleaseEvent vote)=>vote.Other!=0&&Mirror.NetworkClient.spawned.TryGetValue(vote.Other,out var id)&&id.GetComponent<YAPYAP.NetworkPuppetProp>() is var p&&p!=null?p.DisplayName:Loc.Text(vote.Text);
 /// <summary>
 /// The vote is removed from the local list at once so the prompt does not wait for the server.
 /// Ballot mode then closes, while shop mode redraws on the next poll.
 /// </summary>
 void Vote(ReleaseEvent v,bool yes){Mirror.NetworkClient.Send(new ReleaseRequest(){Action=20,Target=v.Target,Value=yes?1:0});PurchaseVotingSystem.Visible.Remove(v.Target);if(ballotOnly)Close();else signature="";}
 /// <summary>
 /// Ordering by netId keeps paging stable from one rebuild to the next, and Records is checked so
 /// that later lookups by netId find an entry.
 /// </summary>
 static YAPYAP.NetworkPuppetWandProp[] OwnedWands(YAPYAP.Pawn pawn)=>CarriedProps.Unique(pawn).OfType<YAPYAP.NetworkPuppetWandProp>().Where(p=>ShopEconomy.IsPricedWand(p)&&!p.IsShopItem&&WandModifierSystem.Records.ContainsKey(p.netId)).OrderBy(p=>p.netId).ToArray();
 /// <summary>
 /// If the selected button is disabled, selection jumps to the first enabled one, and if none is
 /// enabled nothing is highlighted. The selected button's image gets an orange base colour and
 /// every other button gets white.
 /// </summary>
 void Focus(){if(buttons.Count==0)return;navigation.Selected=MenuNavigation.Wrap(navigation.Selected,buttons.Count);if(!buttons[navigation.Selected].interactable){int enabled=buttons.FindIndex(b=>b.interactable);if(enabled<0)return;navigation.Selected=enabled;}for(int i=0;i<buttons.Count;i++)if(buttons[i].targetGraphic!=null)buttons[i].targetGraphic.color=i==navigation.Selected?new Color(.9f,.62f,.22f):Color.white;if(UnityEngine.EventSystems.EventSystem.current!=null)UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(buttons[navigation.Selected].gameObject);}
 /// <summary>
 /// Raycasts the mouse position against this menu's own raycaster and takes the first enabled
 /// button from this menu under the cursor.
 /// </summary>
 readonly List<UnityEngine.EventSystems.RaycastResult> mouseHits=new();void Pointer(){if(root==null||UnityEngine.InputSystem.Mouse.current==null)return;var raycaster=root.GetComponent<GraphicRaycaster>();if(raycaster==null)return;var data=new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current){position=UnityEngine.InputSystem.Mouse.current.position.ReadValue(),button=UnityEngine.EventSystems.PointerEventData.InputButton.Left};mouseHits.Clear();raycaster.Raycast(data,mouseHits);Button hovered=mouseHits.Select(h=>h.gameObject.GetComponentInParent<Button>()).FirstOrDefault(b=>b!=null&&b.interactable&&buttons.Contains(b));
  // Hover moves focus only when the mouse has actually moved, so a still cursor does not take
  // focus back from keyboard or pad navigation.
  if(hovered!=null&&UnityEngine.InputSystem.Mouse.current.delta.ReadValue().sqrMagnitude>.01f){navigation.Selected=buttons.IndexOf(hovered);Focus();}
  // A click needs both press and release on the same enabled button, and the press is forgotten on
  // release either way.
  if(UnityEngine.InputSystem.Mouse.current.leftButton.wasPressedThisFrame)mousePressed=hovered;
  if(UnityEngine.InputSystem.Mouse.current.leftButton.wasReleasedThisFrame){var pressed=mousePressed;mousePressed=null;if(pressed!=null&&pressed==hovered&&pressed.interactable)pressed.onClick.Invoke();}}
 /// <summary>
 /// Step is nonzero only on frames when navigation.Step allows a move.
 /// </summary>
 void Navigate(){Vector2 raw=ModMenuInput.Navigate;int step=navigation.Step(raw.x,raw.y,Time.unscaledTimeAsDouble);
  // Tab moves forward and Shift+Tab moves back, wrapping and skipping disabled buttons for at most
  // one full cycle. Tab handling returns early, so stick input is ignored that frame.
  if(Input.GetKeyDown(KeyCode.Tab)){int d=Input.GetKey(KeyCode.LeftShift)||Input.GetKey(KeyCode.RightShift)?-1:1;for(int i=1;i<=buttons.Count;i++){int idx=MenuNavigation.Wrap(navigation.Selected+d*i,buttons.Count);if(buttons[idx].interactable){navigation.Selected=idx;Focus();break;}}return;}
  // Moves along the dominant axis to the enabled button whose centre is more than 1 unit ahead and
  // has the lowest score, where the score is distance ahead plus four times the sideways offset.
  // Moving right, a button at (200,0) scores 200 and beats one at (100,60), which scores 340. With
  // no candidate the selection stays where it is.
  if(step==0||buttons.Count==0)return;bool horizontal=Mathf.Abs(raw.x)>Mathf.Abs(raw.y);Vector2 direction=horizontal?new(Mathf.Sign(raw.x),0):new(0,Mathf.Sign(raw.y));var selectedRect=(RectTransform)buttons[navigation.Selected].transform;Vector2 origin=selectedRect.TransformPoint(selectedRect.rect.center);int best=navigation.Selected;float bestScore=float.MaxValue;for(int i=0;i<buttons.Count;i++){if(i==navigation.Selected||!buttons[i].interactable)continue;var c=((RectTransform)buttons[i].transform);Vector2 delta=(Vector2)c.TransformPoint(c.rect.center)-origin;float dot=Vector2.Dot(delta,direction);if(dot<=1)continue;float score=dot+Mathf.Abs(horizontal?delta.y:delta.x)*4;if(score<bestScore){bestScore=score;best=i;}}navigation.Selected=best;Focus();}
 /// <summary>
 /// Number keys 4 to 9 pick inventory slots 3 to 8, but only when the inventory has those slots and
 /// no menu holds input.
 /// </summary>
 void Update(){if(!ModMenuInput.Busy&&Mirror.NetworkClient.active&&YAPYAP.Pawn.LocalInstance?.Inventory!=null&&YAPYAP.InputManager.Instance!=null&&!YAPYAP.InputManager.Instance.IsInputLocked)for(int i=3;i<YAPYAP.Pawn.LocalInstance.Inventory.Items.Count&&i<9;i++)if(Input.GetKeyDown(KeyCode.Alpha1+i))YAPYAP.Pawn.LocalInstance.Inventory.CmdSelectSlotWithMainHand(i);

  // While closed, any visible vote opens the ballot automatically, and otherwise F4 asks to open
  // the nearest merchant.
  if(root==null){if(PurchaseVotingSystem.Visible.Count>0&&ModMenuInput.CanOpen)Open(true);else if(Input.GetKeyDown(KeyCode.F4))TryOpenNearMerchant();return;}
  // The menu closes when it loses input ownership, the client disconnects, or the pawn is gone or
  // dead. In shop mode it also closes when the merchant is no longer valid.
  if(ModMenuInput.Owner!=this||!Mirror.NetworkClient.active||YAPYAP.Pawn.LocalInstance==null||YAPYAP.Pawn.LocalInstance.IsDead||(!ballotOnly&&!CharacterUpgrades.MerchantValid(YAPYAP.Pawn.LocalInstance,merchant,out _))){Close();return;}
  if(ModMenuInput.Back||Input.GetKeyDown(KeyCode.F4)){Close();return;}
  // A ballot with no votes left has nothing to show.
  if(ballotOnly&&PurchaseVotingSystem.Visible.Count==0){Close();return;}
  // Pointer and Submit can run a Close action, so root is checked again after each of them.
  Pointer();if(root==null)return;Navigate();
  // Submit goes through the same onClick listener, so it passes through the same activation gate
  // as a mouse click.
  if(ModMenuInput.Submit&&buttons.Count>0&&buttons[navigation.Selected].interactable)buttons[navigation.Selected].onClick.Invoke();if(root==null)return;
  if(statusLabel!=null)statusLabel.text=StatusText();
  if(voteLabel!=null&&activeVote.Target!=0){string owner=Mirror.NetworkClient.spawned.TryGetValue(activeVote.Owner,out var id)?id.GetComponent<YAPYAP.Pawn>()?.PlayerName:"?";
   voteLabel.text=Loc.Format("vote.prompt",VoteTitle(activeVote),activeVote.A,owner,Mathf.Max(0,(int)(activeVote.Until-Mirror.NetworkTime.time)));}

  // The full rebuild runs at most every 0.25 s of unscaled time. The signature joins everything
  // DrawRows reads, including tab, page, language, gold, progress, votes, traits and owned wand
  // ids, and any difference triggers Build.
  if(Time.unscaledTime<next)return;next=Time.unscaledTime+.25f;var state=PlayerProgression.State(YAPYAP.Pawn.LocalInstance);var currentSignature=tab+":"+page+":"+Loc.Code+":"+(YAPYAP.GameManager.Instance?.Gold)+":"+state.Class+":"+state.Stamina+":"+state.ShieldLevel+":"+CharacterUpgrades.Levels(YAPYAP.Pawn.LocalInstance).Get(0)+":"+CharacterUpgrades.Levels(YAPYAP.Pawn.LocalInstance).Get(1)+":"+CharacterUpgrades.Levels(YAPYAP.Pawn.LocalInstance).Get(2)+":"+string.Join(",",PurchaseVotingSystem.Visible.Values.Select(v=>v.Target+"="+v.A))+":"+string.Join(",",WandModifierSystem.Records.Select(p=>p.Key+"="+p.Value.Trait));currentSignature+=":"+string.Join(",",OwnedWands(YAPYAP.Pawn.LocalInstance).Select(p=>p.netId));if(signature!=currentSignature){signature=currentSignature;Build();}}
 /// <summary>
 /// Disabling or destroying the component releases input ownership through Close.
 /// </summary>
 void OnDisable()=>Close();void OnDestroy(){Close();if(instance==this)instance=null;}
 /// <summary>
 /// The index is checked against the current list because a rebuild can leave fewer buttons than
 /// when this handler was created.
 /// </summary>
 sealed class MenuHover:MonoBehaviour,UnityEngine.EventSystems.IPointerEnterHandler{internal ExpandedUI Menu;internal int Index;public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e){if(Menu!=null&&Index<Menu.buttons.Count&&Menu.buttons[Index].interactable){Menu.navigation.Selected=Index;Menu.Focus();}}}
}
