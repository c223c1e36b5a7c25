-- むらびとの会話: クエスト100「きんかをとどける」を頼み、金貨を受け取る
local villager = 20
local quest = 100
local coin = 109
return function()
	if event:questcompleted(quest) then
		event:serif(villager, "金貨をありがとう。")
		coroutine.yield()
	elseif event:questprogressing(quest) then
		if event:itemnum(coin) > 0 then
			event:popitem(coin, 1)
			event:serif(villager, "それはわたしの金貨だ！ありがとう。")
			coroutine.yield()
			event:completequest(quest)
			coroutine.yield()
		else
			event:serif(villager, "金貨はちかどうのどこかにあるはずなんだ。")
			coroutine.yield()
		end
	else
		event:serif(villager, "ちかどうで金貨をなくしてしまったんだ。")
		coroutine.yield()
		event:select("金貨をさがしてくれるかい？", "はい", "いいえ")
		local choice = coroutine.yield()
		if choice == 0 then
			event:startquest(quest)
			coroutine.yield()
		else
			event:serif(villager, "そうか……。")
			coroutine.yield()
		end
	end
end
